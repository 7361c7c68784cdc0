/*
 * A press-and-hold camera pad that reports when an action starts and when it stops. Mouse presses
 * on tagged buttons, and the arrow, plus and minus keys, all go through Start and Stop. These keep
 * at most one action active, so every start event is later matched by a stop event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PeltaNo.Sky.Domain.ValueTypes;

namespace PeltaNo.Sky.Presentation.Controls.Camera
{
	/// <summary>
	/// Pan, tilt and zoom pad. Pressing a button (or an arrow, + or - key while focused) starts the
	/// action and releasing it stops it; each edge is reported through CameraCommandClick.
	/// </summary>
	public partial class SendCameraCommands : UserControl
	{
		/// <summary>
		/// Null while no action is running. Holds the action whose start event was raised and whose
		/// stop event is still owed.
		/// </summary>
		private CameraAction? _activeAction;

		/// <summary>
		/// The empty delegate means the event can be raised without a null check.
		/// </summary>
		public event EventHandler<CameraCommandClickEventArgs> CameraCommandClick = delegate { };

		public SendCameraCommands()
		{
			InitializeComponent();
		}

		public bool IsActivelySending
		{
			get { return _activeAction != null; }
		}

		public void MakeLeftOriented()
		{
			HorizontalAlignment = HorizontalAlignment.Left;
		}

		private void Start(CameraAction action)
		{
			// Repeated starts of the same action, such as the repeated KeyDown events of a held
			// key, are ignored and raise no event.
			if (_activeAction == action)
			{
				return;
			}
			// Starting a different action first stops the current one. For example, pressing Left
			// while Up is held raises Up with false and then Left with true.
			Stop();
			_activeAction = action;
			CameraCommandClick(this, new CameraCommandClickEventArgs(action, true));
		}

		private void Stop()
		{
			if (_activeAction == null)
			{
				return;
			}
			var action = _activeAction.Value;
			// The field is cleared before the event is raised, so a handler already sees
			// IsActivelySending as false.
			_activeAction = null;
			CameraCommandClick(this, new CameraCommandClickEventArgs(action, false));
		}

		private void ButtonPressed(object sender, MouseButtonEventArgs e)
		{
			var button = e.Source as Button;
			// Only buttons whose Tag holds a CameraAction start anything. Other buttons are
			// ignored.
			if (button != null && button.Tag is CameraAction)
			{
				Start((CameraAction)button.Tag);
			}
		}

		/// <summary>
		/// Any release stops the active action, whichever button it started on.
		/// </summary>
		private void ButtonReleased(object sender, MouseEventArgs e)
		{
			Stop();
		}

		private static CameraAction? ActionForKey(Key key)
		{
			switch (key)
			{
			case Key.Up: return CameraAction.MoveUp;
			case Key.Down: return CameraAction.MoveDown;
			case Key.Left: return CameraAction.MoveLeft;
			case Key.Right: return CameraAction.MoveRight;
			// Both the numeric keypad key and the main keyboard key map to each zoom action.
			case Key.Add: case Key.OemPlus: return CameraAction.ZoomIn;
			case Key.Subtract: case Key.OemMinus: return CameraAction.ZoomOut;
			}
			return null;
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			var action = ActionForKey(e.Key);
			if (action != null)
			{
				Start(action.Value);
				e.Handled = true;
			}
		}

		protected override void OnKeyUp(KeyEventArgs e)
		{
			base.OnKeyUp(e);
			// Releasing any mapped key stops the active action, even if that key did not start it.
			if (ActionForKey(e.Key) != null)
			{
				Stop();
				e.Handled = true;
			}
		}
	}
}
