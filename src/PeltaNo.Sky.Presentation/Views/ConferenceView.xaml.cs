/*
 * The code-behind drives two dispatcher timers and the popups, and turns button clicks into
 * ConferenceViewModel commands. One timer redraws the elapsed call time every second from
 * _callStartTime. The other restarts on ResetActiveTime or ShowMainArea and fires when the bar has
 * had no activity for five seconds. When it fires while no popup is open, no camera pad is sending
 * and the mouse is off the view, it stops itself and broadcasts a plain string message. EndCall
 * and HideMainArea stop the inactivity timer, so no report goes out while the area is hidden or
 * after the call. Handlers that need the view model return quietly when DataContext is not a
 * ConferenceViewModel.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Messaging;
using PeltaNo.Sky.Domain.ValueTypes;
using PeltaNo.Sky.Presentation.Controls.Camera;
using PeltaNo.Sky.Presentation.Utility;
using PeltaNo.Sky.Presentation.ViewModels;

namespace PeltaNo.Sky.Presentation.Views
{
	/// <summary>
	/// The in-call control bar (DataContext ConferenceViewModel) with its participant list,
	/// presentation picker, keypad and camera pads. The shell slides it in and out; after five
	/// seconds without activity and with no popup open it reports "ConferenceViewInactive".
	/// </summary>
	public partial class ConferenceView : UserControl
	{
		/// <summary>
		/// Runs from StartCallTimer until EndCall.
		/// </summary>
		private readonly DispatcherTimer _callTimer;
		private readonly DispatcherTimer _inactiveTimer;
		/// <summary>
		/// The field gets a value at construction so UpdateCallTime always has a start;
		/// StartCallTimer and ResetCallStartTime overwrite it.
		/// </summary>
		private DateTime _callStartTime = DateTime.Now;

		public ConferenceView()
		{
			InitializeComponent();
			_callTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
			_callTimer.Tick += delegate { UpdateCallTime(); };
			_inactiveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
			_inactiveTimer.Tick += InactiveTimerTick;
		}

		private ConferenceViewModel ViewModel
		{
			get { return DataContext as ConferenceViewModel; }
		}

		private Popup[] Popups
		{
			// A fresh array is built on each call. A popup added to the view must be listed here
			// to count for IsAnyPopupOpen and to be closed by HideAnyVisiblePopups.
			get { return new[] { participantsPopup, presentationPopup, presentConfirmationPopup, dtmfPopup, remoteCameraPopup, localCameraPopup }; }
		}

		public bool IsAnyPopupOpen
		{
			// A camera pad that is actively sending counts like an open popup, so it keeps the bar
			// from being reported inactive.
			get { return Popups.Any(p => p.IsOpen) || remoteCamera.IsActivelySending || localCamera.IsActivelySending; }
		}

		public void HideAnyVisiblePopups()
		{
			foreach (var popup in Popups)
			{
				popup.IsOpen = false;
			}
		}

		public void EndCall()
		{
			_callTimer.Stop();
			_inactiveTimer.Stop();
			// Popups and the standalone indicators are cleared, so the bar starts closed when it
			// is next shown.
			HideAnyVisiblePopups();
			HideStandaloneIndicators();
		}

		public void HideMainArea()
		{
			_inactiveTimer.Stop();
			mainArea.Visibility = Visibility.Hidden;
		}

		public void ShowMainArea()
		{
			mainArea.Visibility = Visibility.Visible;
			ResetActiveTime();
		}

		public void HideStandaloneIndicators()
		{
			standaloneIndicators.Visibility = Visibility.Collapsed;
		}

		public void ShowStandaloneIndicators()
		{
			standaloneIndicators.Visibility = Visibility.Visible;
		}

		public void ResetActiveTime()
		{
			// Stopping before starting restarts the five-second countdown from now, so each
			// activity call pushes the inactivity report back by a full interval.
			_inactiveTimer.Stop();
			_inactiveTimer.Start();
		}

		public void ResetCallStartTime()
		{
			_callStartTime = DateTime.Now;
			// Redraws at once, so the reset time shows without waiting for the next tick.
			UpdateCallTime();
		}

		public void StartCallTimer()
		{
			ResetCallStartTime();
			_callTimer.Start();
		}

		public void ShowPresentScreenConfirmationPopup()
		{
			presentConfirmationPopup.IsOpen = true;
		}

		private void UpdateCallTime()
		{
			callTimeText.Text = CallDurationFormatter.Format(DateTime.Now - _callStartTime);
		}

		private void InactiveTimerTick(object sender, EventArgs e)
		{
			// The timer keeps running on this path, so the check repeats every five seconds until
			// the popups close and the mouse leaves.
			if (IsAnyPopupOpen || IsMouseOver)
			{
				return;
			}
			// The timer is stopped before sending, so the message goes out once per idle period;
			// ResetActiveTime or ShowMainArea arms it again.
			_inactiveTimer.Stop();
			Messenger.Default.Send("ConferenceViewInactive");
		}

		private void PresentClick(object sender, RoutedEventArgs e)
		{
			var viewModel = ViewModel;
			if (viewModel == null)
			{
				return;
			}
			// One button has three meanings. Sending stops the presentation. ConfirmStart opens
			// the confirmation popup instead of presenting. Any other state runs PresentCommand.
			if (viewModel.CurrentPresentation == PresentationState.Sending)
			{
				viewModel.StopPresentingCommand.Execute(null);
			}
			else if (viewModel.CurrentPresentation == PresentationState.ConfirmStart)
			{
				ShowPresentScreenConfirmationPopup();
			}
			else
			{
				viewModel.PresentCommand.Execute(null);
			}
		}

		private void ClosePresentConfirmationClick(object sender, RoutedEventArgs e)
		{
			presentConfirmationPopup.IsOpen = false;
		}

		private void PresentEntryClick(object sender, RoutedEventArgs e)
		{
			var entry = ((FrameworkElement)sender).DataContext as PresentationEntryViewModel;
			var viewModel = ViewModel;
			if (entry == null || viewModel == null)
			{
				return;
			}
			// The chosen entry travels with this window's device transform (its DPI scale) inside
			// PresentationCommandData.
			var matrix = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice;
			viewModel.PresentEntryCommand.Execute(new PresentationCommandData(entry, matrix));
		}

		private void ParticipantsClick(object sender, RoutedEventArgs e)
		{
			participantsPopup.IsOpen = !participantsPopup.IsOpen;
		}

		private void DropParticipantClick(object sender, RoutedEventArgs e)
		{
			var participant = ((FrameworkElement)sender).DataContext as MultiWayParticipantViewModel;
			if (participant != null && ViewModel != null)
			{
				ViewModel.DropCallCommand.Execute(participant);
			}
		}

		private void DtmfClick(object sender, RoutedEventArgs e)
		{
			dtmfPopup.IsOpen = !dtmfPopup.IsOpen;
		}

		private void RemoteCameraClick(object sender, RoutedEventArgs e)
		{
			remoteCameraPopup.IsOpen = !remoteCameraPopup.IsOpen;
			remoteCamera.Focus();
		}

		private void LocalCameraClick(object sender, RoutedEventArgs e)
		{
			localCameraPopup.IsOpen = !localCameraPopup.IsOpen;
			localCamera.Focus();
		}

		private void RemoteCameraCommandClick(object sender, CameraCommandClickEventArgs e)
		{
			if (ViewModel != null)
			{
				// Action and Active are copied unchanged from the pad's event. The remote and
				// local handlers differ only in which command receives them.
				ViewModel.SendCameraCommandCommand.Execute(new CameraCommand { Action = e.Action, Active = e.Active });
			}
		}

		private void LocalCameraCommandClick(object sender, CameraCommandClickEventArgs e)
		{
			if (ViewModel != null)
			{
				ViewModel.SendLocalCameraCommandCommand.Execute(new CameraCommand { Action = e.Action, Active = e.Active });
			}
		}
	}
}
