namespace PeltaNo.Sky.Domain.ValueTypes
{
	/// <summary>
	/// StartSending comes before Sending while the presentation is being set up.
	/// </summary>
	public enum PresentationState
	{
		None,

		StartSending,

		Sending,

		Receiving,

		/// <summary>
		/// The user must confirm before presenting starts.
		/// </summary>
		ConfirmStart
	}
}
