using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace PeltaNo.Sky.Presentation.PopupHelpers
{
    /// <summary>
    /// Shows an edit form: the details view model that the owner button's item (its DataContext)
    /// holds in the named property, in the view named after it (Views.XView for XViewModel). The
    /// item's edit command sets that property after the click; when the item drops the form
    /// again (cancel), the popup closes.
    /// </summary>
    public abstract class DetailsPopupHelper : PopupHelperBase
    {
        private readonly string _detailsProperty;
        private INotifyPropertyChanged _item;

        protected DetailsPopupHelper(Button owner, string detailsProperty) : base(owner)
        {
            _detailsProperty = detailsProperty;
        }

        protected override UserControl CreateContent()
        {
            var details = new ContentControl();
            details.SetBinding(ContentControl.ContentProperty, new Binding(_detailsProperty));
            Type viewType = typeof(DetailsPopupHelper).Assembly.GetType("PeltaNo.Sky.Presentation.Views." + _detailsProperty.Replace("ViewModel", "View"));
            if (viewType != null)
            {
                details.ContentTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(viewType) };
            }

            _item = OwnerButton.DataContext as INotifyPropertyChanged;
            if (_item != null)
            {
                _item.PropertyChanged += ItemPropertyChanged;
            }
            return new UserControl { Content = details };
        }

        protected override void OnClosed()
        {
            if (_item != null)
            {
                _item.PropertyChanged -= ItemPropertyChanged;
                _item = null;
            }
        }

        private void ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == _detailsProperty && sender.GetType().GetProperty(_detailsProperty)?.GetValue(sender) == null)
            {
                ClosePopup();
            }
        }
    }

    public class MeetingDetailsPopupHelper : DetailsPopupHelper
    {
        public MeetingDetailsPopupHelper(Button owner) : base(owner, "MeetingDetailsViewModel")
        {
        }
    }

    public class ContactDetailsPopupHelper : DetailsPopupHelper
    {
        public ContactDetailsPopupHelper(Button owner) : base(owner, "ContactDetailsViewModel")
        {
        }
    }
}
