using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PeltaNo.Sky.Presentation.PopupHelpers
{
    /// <summary>
    /// Opens a popup under its button when the button is clicked and closes it on a second click.
    /// The popup's content is a UserControl, so clicks inside it can be told apart.
    /// </summary>
    public abstract class PopupHelperBase
    {
        private Popup _popup;

        protected PopupHelperBase(Button owner)
        {
            if (owner == null)
            {
                throw new ArgumentNullException("owner");
            }
            OwnerButton = owner;
            OwnerButton.Click += OwnerButtonClick;
        }

        public Button OwnerButton { get; private set; }

        public bool IsOpen
        {
            get { return _popup != null && _popup.IsOpen; }
        }

        /// <summary>
        /// True from the click until the popup has opened.
        /// </summary>
        public bool Initializing { get; private set; }

        public void ClosePopup()
        {
            Initializing = false;
            if (_popup == null)
            {
                return;
            }
            _popup.IsOpen = false;
            _popup.Child = null;
            _popup = null;
            OnClosed();
        }

        public void AbortOpening()
        {
            ClosePopup();
        }

        protected abstract UserControl CreateContent();

        protected virtual void OnClosed()
        {
        }

        private void OwnerButtonClick(object sender, RoutedEventArgs e)
        {
            if (_popup != null)
            {
                ClosePopup();
                return;
            }

            Initializing = true;
            UserControl content = CreateContent();
            content.DataContext = OwnerButton.DataContext;
            _popup = new Popup
            {
                PlacementTarget = OwnerButton,
                Placement = PlacementMode.Bottom,
                StaysOpen = true,
                AllowsTransparency = true,
                Child = content
            };
            _popup.Opened += (s, args) => Initializing = false;
            _popup.IsOpen = true;
        }
    }
}
