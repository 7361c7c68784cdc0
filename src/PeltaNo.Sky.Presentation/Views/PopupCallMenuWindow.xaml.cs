/*
 * Code-behind for a popup menu window that is anchored to an origin element and closes itself
 * through RequestClose. It keeps a list of popup helpers: delete confirmations plus meeting and
 * contact detail editors, each tied to one button. Mouse and Escape handling deal with an open or
 * initializing helper before the window itself is asked to close. Success messages from the
 * default messenger close the matching detail helpers. Activation repositions the window, and it
 * asks to close if positioning fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using GalaSoft.MvvmLight.Messaging;

using PeltaNo.Sky.Domain.Foundation;
using PeltaNo.Sky.Domain.ValueTypes;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Presentation.Controls;
using PeltaNo.Sky.Presentation.Controls.Callout;

using PeltaNo.Sky.Presentation.Localization;
using PeltaNo.Sky.Presentation.PopupHelpers;
using PeltaNo.Sky.Presentation.Utility;

using NLog;
using Point = System.Windows.Point;



namespace PeltaNo.Sky.Presentation.Views
{
	/// <summary>
	/// Popup window that is displayed when clicking on a meeting in either the scheduled or recents list.  It allows the user to start the meeting, 
	/// invite contacts, and edit or delete the meeting.
	/// </summary>
	public partial class PopupCallMenuWindow
	{
		private static readonly Logger _logger = LogManager.GetLogger("PopupCallMenuWindow");

		/// <summary>
		/// Element the window is placed against; the constructor guarantees it is not null.
		/// </summary>
		private readonly FrameworkElement _origin;
		/// <summary>
		/// When true, removing a favorite leaves the window open.
		/// </summary>
		private readonly bool _dontCloseWhenRemovingFavorite;

		/// <summary>
		/// Searched in insertion order by the mouse, Escape and domain-event handlers.
		/// </summary>
		private readonly List<PopupHelperBase> _popupHelpers = new List<PopupHelperBase>();

		public PopupCallMenuWindow (FrameworkElement origin, bool dontCloseWhenRemovingFavorite)
		{
			if (origin == null )
			{
                throw new ArgumentNullException("origin");
			}

			InitializeComponent();

			_origin = origin;
			_dontCloseWhenRemovingFavorite = dontCloseWhenRemovingFavorite;

			// Each delete button gets its own confirmation, differing only in the question text.
			_popupHelpers.Add(new YesNoPopupHelper(deleteMeetingButton)
 			                  {
 				                  Button1Label = TextResolver.Get("Cancel"),
 				                  Button2Label = TextResolver.Get("Delete"),
 				                  FirstButtonAffirmative = false,
 				                  QuestionLabel = TextResolver.Get("AreYouSureDeleteMeeting")
 			                  });
			_popupHelpers.Add(new YesNoPopupHelper(deleteContactButton)
 			                  {
 				                  Button1Label = TextResolver.Get("Cancel"),
 				                  Button2Label = TextResolver.Get("Delete"),
 				                  FirstButtonAffirmative = false,
 				                  QuestionLabel = TextResolver.Get("AreYouSureDeleteContact")
 			                  });
			_popupHelpers.Add(new YesNoPopupHelper(deleteRecentButton)
 			                  {
 				                  Button1Label = TextResolver.Get("Cancel"),
 				                  Button2Label = TextResolver.Get("Delete"),
 				                  FirstButtonAffirmative = false,
 				                  QuestionLabel = TextResolver.Get("AreYouSureDeleteRecent")
 			                  });
			_popupHelpers.Add(new MeetingDetailsPopupHelper(editMeetingButton));

			// Editing a contact and converting a recent share a helper type, so
			// SaveContactSucceeded closes both.
			_popupHelpers.Add(new ContactDetailsPopupHelper(editContactButton));
			_popupHelpers.Add(new ContactDetailsPopupHelper(convertRecentToContactButton));

			// Events arriving on the default messenger are routed to DomainEvent.
			Messenger.Default.Register<DomainEventArgs>(this, DomainEvent);
		}

		public bool PositionPopupOnOrigin()
		{
			// Example: origin 400 wide and 80 tall, window 200 tall: X = 300 and Y = (80 - 200) *
			// 0.5 = -60, so the window sits 100 px left of the origin's right edge and is
			// vertically centred on it.
			var originX = _origin.ActualWidth - 100;
			var originY = _origin.ActualHeight - ActualHeight;
			var originMiddle = originY * 0.5;
			var originPoint = new Point(originX, originMiddle);
			try
			{
				// PointToScreen throws when the origin has no presentation source; returning false
				// lets OnActivated close the window.
				originPoint = _origin.PointToScreen(originPoint);
			}
			catch (InvalidOperationException)
			{
				return false;
			}
			// Screen coordinates are in device pixels, while Left and Top are device-independent;
			// at 144 DPI M11 is 1.5, so screen X 900 becomes Left 600.
			var transform = PresentationSource.FromVisual(_origin).CompositionTarget.TransformToDevice;
			Left = originPoint.X/transform.M11;
			Top = originPoint.Y/transform.M22;

			return true;
		}

		// click outside the popup closes the popup...
		protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnPreviewMouseLeftButtonDown(e);

		    // Clicks on a helper's own owner button are excluded, leaving that button's click to
		    // the helper.
		    var openPopupHelper = _popupHelpers.FirstOrDefault(x => x.IsOpen && e.Source != x.OwnerButton);

		    if (openPopupHelper != null)
			{
                var source = e.OriginalSource as DependencyObject;
                // Clicks whose original source lies inside a UserControl do not close the helper.
                if (source != null && source.FindParent<UserControl>() == null)
                {
                    openPopupHelper.ClosePopup();
                }
			}
		}

		// escape key closes the popup menu..
		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				// Escape first aborts a helper that is still initializing; only when none is does
				// the window close.
				var popupHelper = _popupHelpers.FirstOrDefault(x => x.Initializing);
			    if (popupHelper != null) 
				{
					popupHelper.AbortOpening();
			    }
			    else
			    {
			        RequestClose();
			    }
            }
			else if (e.Key == Key.System)
			{
				// Alt arrives as Key.System, with the actual key in SystemKey.
				if (e.SystemKey == Key.LeftAlt || e.SystemKey == Key.RightAlt)
				{
					RequestClose();
				}
			}
		}

		private void AnyButtonClick (object sender, RoutedEventArgs e)
		{
			RequestClose();
		}

		private void RemoveFavoriteClick (object sender, RoutedEventArgs e)
		{
			if (!_dontCloseWhenRemovingFavorite)
			{
				RequestClose();
			}
		}

		private void DomainEvent (DomainEventArgs e)
		{
			if (e.Type == DomainEventType.SaveMeetingSucceeded)
			{
				// Same story as when saving edited contact => close popup also if saving scheduled meeting...
				var popupCount = 0;
				// The constructor adds one meeting details helper, so closing more than one is
				// logged as a warning.
				_popupHelpers.OfType<MeetingDetailsPopupHelper>().ForEach(p =>
				                                                          {
				                                                          	p.ClosePopup();

				                                                          	if (++popupCount > 1)
				                                                          	{
				                                                          		_logger.Warn("Extra popup closed in PopupCallMenuWindow.DomainEvent.SaveMeetingSucceeded");
				                                                          	}
				                                                          });
			}
			else if (e.Type == DomainEventType.SaveContactSucceeded)
			{
				// Close this popup (if tied to contact)...
				foreach (var p in _popupHelpers.OfType<ContactDetailsPopupHelper>())
				{
					p.ClosePopup();
				}
			}
		}

		private void RecentsListViewLoaded (object sender, RoutedEventArgs e)
		{
			// The fourth column takes whatever width the panel has left after the first three, so
			// the view needs at least four columns.
			var viewport = recentsListView.FindChild<VirtualizingStackPanel>();

			if (viewport != null)
			{
				var columns = ((GridView) recentsListView.View).Columns;
				var x = columns[0].ActualWidth + columns[1].ActualWidth + columns[2].ActualWidth;
				columns[3].Width = viewport.ActualWidth - x;
			}
		}

		private void InviteClick (object sender, RoutedEventArgs e)
		{
			var invite = sender as Button;
			// Placement is set before IsOpen so the menu opens below the clicked button.
			var inviteMenu = (ContextMenu) invite.FindResource("inviteMenu");
			inviteMenu.PlacementTarget = invite;
			inviteMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
			inviteMenu.IsOpen = true;
		}

		private void OnActivated (object sender, EventArgs e)
		{
			// A window that cannot be placed against its origin asks to close instead of staying
			// mispositioned.
			if (!PositionPopupOnOrigin())
			{
				RequestClose();
			}
		}

		private void OnDeactivated (object sender, EventArgs e)
		{
		}
	}
}
