using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PeltaNo.Sky.Presentation.Utility;
using PeltaNo.Sky.Presentation.ViewModels;

namespace PeltaNo.Sky.Presentation.Views
{
	/// <summary>
	/// End-of-call panel with the duration, the star rating and a comment. Unless the user moves
	/// the mouse over it, it closes itself through CloseCommand after ten seconds.
	/// </summary>
	public partial class EndCallNotificationView : UserControl
	{
		private readonly DispatcherTimer _closeTimer;

		public EndCallNotificationView()
		{
			InitializeComponent();
			_closeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
			_closeTimer.Tick += CloseTimerTick;
		}

		public void StartTimer()
		{
			var viewModel = DataContext as EndCallNotificationViewModel;
			durationText.Text = viewModel != null ? CallDurationFormatter.Format(viewModel.LastCallDuration) : null;
			_closeTimer.Start();
		}

		public void StopTimer()
		{
			_closeTimer.Stop();
		}

		private void NotificationMouseEnter(object sender, MouseEventArgs e)
		{
			_closeTimer.Stop();
		}

		private void CloseTimerTick(object sender, EventArgs e)
		{
			_closeTimer.Stop();
			var viewModel = DataContext as EndCallNotificationViewModel;
			if (viewModel != null)
			{
				viewModel.CloseCommand.Execute(null);
			}
		}
	}
}
