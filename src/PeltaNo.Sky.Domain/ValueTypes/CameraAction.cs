/*
 * Pan, tilt and zoom directions for a camera.
 */
namespace PeltaNo.Sky.Domain.ValueTypes
{
	public enum CameraAction
	{
		MoveUp,
		MoveDown,
		MoveLeft,
		MoveRight,
		ZoomIn,
		ZoomOut,
	}
}
