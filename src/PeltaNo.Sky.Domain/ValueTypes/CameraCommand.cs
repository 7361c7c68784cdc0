namespace PeltaNo.Sky.Domain.ValueTypes
{
	/// <summary>
	/// A camera step; Active is true while the button is held and false when it is released.
	/// </summary>
	public class CameraCommand
	{
		public CameraAction Action { get; set; }

		public bool Active { get; set; }
	}
}
