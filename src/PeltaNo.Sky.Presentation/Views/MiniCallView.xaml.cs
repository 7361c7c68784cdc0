using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PeltaNo.Sky.Presentation.Controls;

namespace PeltaNo.Sky.Presentation.Views
{
	/// <summary>
	/// Small always-on-top window that mirrors the call video while the main window is inactive.
	/// The shell paints DisplayArea; a close that did not come through RequestClose is the user's.
	/// It is not owned by the main window, so it stays up when that window is minimized; a
	/// double-click brings the main window back.
	/// </summary>
	public partial class MiniCallView : WindowEx
	{
		private readonly Window _mainWindow;

		public MiniCallView(Window owner)
		{
			InitializeComponent();
			_mainWindow = owner;
			Title = owner.Title;
		}

		public bool ClosedByUser { get; set; }

		public Border DisplayArea
		{
			get { return displayArea; }
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			base.OnClosing(e);
			if (!CloseRequested)
			{
				ClosedByUser = true;
			}
		}

		private void DisplayAreaMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (e.ClickCount == 2)
			{
				if (_mainWindow.WindowState == WindowState.Minimized)
				{
					_mainWindow.WindowState = WindowState.Normal;
				}
				_mainWindow.Activate();
				return;
			}
			DragMove();
		}
	}
}
