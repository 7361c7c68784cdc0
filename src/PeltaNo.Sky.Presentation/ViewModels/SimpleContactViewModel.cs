/*
 * Represents one selectable contact-list entry: a display name plus an optional Callable, invite
 * link and Self marker. DisplayName, IsEnabled and Selected raise change notices for bindings.
 * SelectCommand only sets Selected, so unmarking is left to the owner, as InvitationViewModel does
 * in ClearAllSelections.
 */
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using PeltaNo.Sky.Domain.Entities;

namespace PeltaNo.Sky.Presentation.ViewModels
{
    public class SimpleContactViewModel : ViewModelBase
    {
        private bool _selected;
        private ICommand _selectCommand;
        private string _displayName;
        /// <summary>
        /// Entries start enabled.
        /// </summary>
        private bool _isEnabled = true;

        /// <summary>
        /// With the defaults you get an entry with no Callable, like InvitationViewModel's
        /// placeholder, which its invite commands treat as not actionable.
        /// </summary>
        public SimpleContactViewModel(string displayName, Callable callable = null, string inviteLink=null, bool isSelf = false)
        {
            DisplayName = displayName;
            Callable = callable;
            InviteLink = inviteLink;
            IsSelf = isSelf;
        }

        public ICommand SelectCommand
        {
            get { return _selectCommand ?? (_selectCommand = new RelayCommand(Select)); }
        }

        public string DisplayName
        {
            get { return _displayName; }
            set
            {
                if (_displayName == value)
                {
                    return;
                }

                _displayName = value;
                RaisePropertyChanged("DisplayName");
            }
        }
        /// <summary>
        /// The setter raises no change notice, so bindings do not see a replaced Callable.
        /// </summary>
        public Callable Callable { get; set; }
        public string InviteLink { get; }
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                if (_isEnabled == value)
                {
                    return;
                }
                _isEnabled = value;
                RaisePropertyChanged("IsEnabled");
            }
        }
        public bool IsSelf { get; }
        public bool Selected
        {
            get { return _selected; }
            // There is no equality guard, so setting the same value still raises a notice.
            set
            {
                _selected = value;
                RaisePropertyChanged(()=>Selected);                
            }
        }

        /// <summary>
        /// Returning DisplayName lets controls that show an item as text without a template display
        /// the name.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }
         
        private void Select()
        {
            Selected = true;
        }
    }
}
