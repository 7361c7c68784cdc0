using System;
using PeltaNo.Sky.Domain.ValueTypes;

namespace PeltaNo.Sky.Presentation.Controls.Camera
{
	/// <summary>
	/// A camera button was pressed (Active true) or released (Active false).
	/// </summary>
	public class CameraCommandClickEventArgs : EventArgs
	{
		public CameraCommandClickEventArgs(CameraAction action, bool active)
		{
			Action = action;
			Active = active;
		}

		public CameraAction Action { get; private set; }

		public bool Active { get; private set; }
	}
}
