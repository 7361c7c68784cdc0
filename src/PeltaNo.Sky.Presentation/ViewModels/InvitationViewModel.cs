/*
 * Drives picking an invitation target and sending the invitation. Contacts come from
 * InvitationController into a lazily built, filterable ListCollectionView. The user first
 * pre-selects Self or a contact and then confirms, and the choice is written back to the
 * controller's SelectedItem. When the target changes, the option buttons stay hidden behind a
 * spinner for 1.5 seconds, handled on a background task. Copy-link, email and schedule commands
 * pass the selected item's Callable to the controller. A successful authentication event discards
 * the cached contacts, and Cleanup hands Self and the contacts back to the controller through
 * Release.
 */
using System;
using System.Linq;
using System.Windows.Data;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using PeltaNo.Sky.Presentation.Controllers;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Presentation.Localization;
using System.Windows.Input;
using System.Threading.Tasks;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;

namespace PeltaNo.Sky.Presentation.ViewModels
{
    public class InvitationViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared state lives here rather than in this view model: the committed SelectedItem, the
        /// Self entry, and Release for entries no longer shown.
        /// </summary>
        private readonly InvitationController _invitationController;
        private bool _displayOptions;
        private bool _displaySpinner;
        private ICommand _copyLinkCommand;
        private ICommand _emailCommand;
        private ICommand _scheduleCommand;
        private ICommand _selectInvitationTargetCommand;
        private ICommand _preSelectInvitationTargetCommand;
        private ICommand _selectSelfCommand;
        private ICommand _preSelectSelfCommand;
        private string _invitationTargetFilterText;
        /// <summary>
        /// Becomes true once a target has been committed, either at construction or in
        /// SelectInvitationTarget. Until then SelectedItem returns a placeholder.
        /// </summary>
        private bool _targetSelected;
        private bool _selfSelected;
        /// <summary>
        /// Built on first read of InvitationContacts and reset to null after authentication, so the
        /// next read fetches the contacts again.
        /// </summary>
        private ListCollectionView _invitationContacts;

        public InvitationViewModel(InvitationController invitationController)
        {
            if (invitationController == null)
            {
                throw new ArgumentNullException("invitationController");
            }

            _invitationController = invitationController;
            // A selection already held by the controller is restored, so the options show at once
            // with no spinner.
            _targetSelected = invitationController.SelectedItem != null;
            _selfSelected = _invitationController.SelectedItem == Self;

            DisplayOptions = _targetSelected;

            Messenger.Default.Register<string>(this, ProcessNotificationMessage);
            Messenger.Default.Register<DomainEventArgs>(this, DomainEvent);
        }

        public override void Cleanup()
        {
            // MvvmLight's ViewModelBase.Cleanup unregisters this instance from its messenger,
            // which ends the two registrations made in the constructor.
            base.Cleanup();

            // Self is released every time, even if the contact list was never built.
            _invitationController.Release(new[] { _invitationController.Self });
            // Returning here also avoids building the list through the InvitationContacts getter
            // only to release it.
            if (_invitationContacts == null)
            {
                return;
            }
            // The cast to IList holds because the source is the List made by ToList in the getter.
            // Clearing it leaves the view with no entries.
            _invitationController.Release(_invitationContacts.SourceCollection.OfType<SimpleContactViewModel>());
            ((System.Collections.IList)_invitationContacts.SourceCollection).Clear();
        }

        public ListCollectionView InvitationContacts
        {
            // The contacts are copied with ToList, so later changes in the controller do not show
            // up until the cache is reset.
            get { return _invitationContacts ?? (_invitationContacts = new ListCollectionView(_invitationController.GetInvitationContacts().ToList())); }
        }

        public SimpleContactViewModel SelectedItem
        {
            get
            {
                // Before a target is committed, each read returns a new placeholder showing the
                // localized "ChooseAnOption" text. Its Callable is null, so CanAct returns false
                // and the three invite commands are disabled.
                return _targetSelected ? _invitationController.SelectedItem : new SimpleContactViewModel(TextResolver.Get("ChooseAnOption"));
            }
        }

        public SimpleContactViewModel Self
        {
            get { return _invitationController.Self; }
        }

        public bool SelfSelected
        {
            get { return _selfSelected; }
            // There is no equality guard, so every set raises a change notice. The value is not
            // passed to the controller.
            set
            {
                _selfSelected = value;

                // Clearing the current item means Self and a contact are never both current.
                // Reading InvitationContacts here builds the list if it does not exist yet.
                InvitationContacts.MoveCurrentTo(null);
                RaisePropertyChanged("SelfSelected");
            }
        }

        public bool DisplayOptions
        {
            get { return _displayOptions; }
            set
            {
                if (_displayOptions == value)
                {
                    return;
                }

                _displayOptions = value;
                RaisePropertyChanged("DisplayOptions");
            }
        }

        public bool DisplaySpinner
        {
            get { return _displaySpinner; }
            set
            {
                if (_displaySpinner == value)
                {
                    return;
                }

                _displaySpinner = value;
                RaisePropertyChanged("DisplaySpinner");
            }
        }

        public ICommand CopyLinkCommand
        {
            // These are CommandWpf RelayCommands, so WPF's CommandManager requeries CanAct. Each
            // command is created once, on first read.
            get { return _copyLinkCommand ?? (_copyLinkCommand = new RelayCommand(CopyLink, CanAct)); }
        }

        public ICommand EmailCommand
        {
            get { return _emailCommand ?? (_emailCommand = new RelayCommand(Email, CanAct)); }
        }

        public ICommand ScheduleCommand
        {
            get { return _scheduleCommand ?? (_scheduleCommand = new RelayCommand(Schedule, CanAct)); }
        }

        public ICommand SelectInvitationTargetCommand
        {
            get { return _selectInvitationTargetCommand ?? (_selectInvitationTargetCommand = new RelayCommand(SelectInvitationTarget)); }
        }

        /// <summary>
        /// The PreSelect commands only mark a choice, while the Select commands commit it to the
        /// controller and close the picker.
        /// </summary>
        public ICommand PreSelectInvitationTargetCommand
        {
            get { return _preSelectInvitationTargetCommand ?? (_preSelectInvitationTargetCommand = new RelayCommand(PreSelectInvitationTarget)); }
        }

        public ICommand SelectSelfCommand
        {
            get { return _selectSelfCommand ?? (_selectSelfCommand = new RelayCommand(SelectSelf)); }
        }

        public ICommand PreSelectSelfCommand
        {
            get { return _preSelectSelfCommand ?? (_preSelectSelfCommand = new RelayCommand(PreSelectSelf)); }
        }

        public string InvitationTargetFilterText
        {
            get { return _invitationTargetFilterText; }
            set
            {
                if (_invitationTargetFilterText == value)
                {
                    return;
                }

                _invitationTargetFilterText = value;
                // Assigning Filter makes the ListCollectionView re-run the predicate over all
                // items.
                UpdateSelectedInvitationTargetFilter();
                RaisePropertyChanged("InvitationTargetFilterText");
                RaisePropertyChanged(() => IsFilterTextEmpty);
            }
        }

        public bool IsFilterTextEmpty
        {
            // The view shows the Self choice only while no filter text is typed.
            get { return string.IsNullOrEmpty(InvitationTargetFilterText); }
        }

        /// <summary>
        /// Example: a committed contact with a Callable gives true, while the placeholder gives
        /// false. If the controller's SelectedItem is null after a commit, the result is also true.
        /// </summary>
        private bool CanAct()
        {
            return SelectedItem == null || SelectedItem.Callable != null;
        }

        private void CopyLink()
        {
            // The check is repeated here because the command can run without CanAct being
            // consulted first.
            if (SelectedItem?.Callable != null)
            {
                _invitationController.InviteClipboard(SelectedItem.Callable, true);
            }
        }

        private void Email()
        {
            if (SelectedItem?.Callable != null)
            {
                _invitationController.InviteEmail(SelectedItem.Callable);
            }
        }

        private void Schedule()
        {
            if (SelectedItem?.Callable != null)
            {
                _invitationController.InviteCalendar(SelectedItem.Callable);
            }
        }

        /// <summary>
        /// Unmarks Self, which also clears the list's current item, and resets every contact's
        /// Selected flag.
        /// </summary>
        private void PreSelectInvitationTarget()
        {
            SelfSelected = false;
            ClearAllSelections();
        }

        private void SelectInvitationTarget()
        {
            SelectInvitationTarget(false);
        }

        /// <summary>
        /// Commits the choice. The order of steps matters: mark a target as chosen, clear the
        /// filter, capture the previous selection, then apply the new one.
        /// </summary>
        private void SelectInvitationTarget(bool self)
        {
            _targetSelected = true;
            // Routes through the property, so the filter is rebuilt to show every item and
            // IsFilterTextEmpty is notified.
            InvitationTargetFilterText = null;

            // Kept so the code below can tell whether the selection really changed.
            var current = _invitationController.SelectedItem;

            if (!self)
            {
                var currentItem = InvitationContacts.CurrentItem as SimpleContactViewModel;
                if (currentItem?.Callable == null)
                {
                    // Returning here leaves _targetSelected true and the filter cleared, but the
                    // controller's selection is unchanged and no close message is sent.
                    return;
                }
                // All flags are cleared first so that only the newly committed contact stays
                // marked Selected.
                ClearAllSelections();
                _invitationController.SelectedItem = currentItem;
                _invitationController.SelectedItem.Selected = true;
            }
            else
            {
                // The Self path leaves the contacts' Selected flags alone.
                _invitationController.SelectedItem = Self;
            }

            // Plain string messages go through Messenger.Default; the view closes the picker on
            // this one.
            Messenger.Default.Send("CloseSelectInvitationTarget");

            // Raised because _targetSelected may have just switched SelectedItem from the
            // placeholder to the real item.
            RaisePropertyChanged(()=> SelectedItem);

            // User selected invitation target has changed, delay options display for a 1.5 seconds
            if (_invitationController.SelectedItem != current)
            {
                DisplayOptions = false;
                DisplaySpinner = true;
                // The delay runs on a thread-pool thread, so the spinner and options change
                // notices are raised off the UI thread.
                Task.Run(() =>
                    {
                        Task.Delay(1500).Wait();
                        DisplaySpinner = false;
                        DisplayOptions = true;
                    });
            }
            // User reselected the same invitation target, immediately show options
            else
            {
                DisplayOptions = true;
            }
        }

        /// <summary>
        /// Marks Self as the pending choice, which clears the list's current item, and unmarks
        /// every contact.
        /// </summary>
        private void PreSelectSelf()
        {
            SelfSelected = true;
            ClearAllSelections();
        }

        private void SelectSelf()
        {
            SelectInvitationTarget(true);
        }

        /// <summary>
        /// ToList collects the marked items so that List.ForEach can clear each flag. Reading
        /// InvitationContacts here builds the list if it is not there yet.
        /// </summary>
        private void ClearAllSelections()
        {
            InvitationContacts.SourceCollection.OfType<SimpleContactViewModel>().Where(vm => vm.Selected).ToList().ForEach(vm => vm.Selected = false);
        }

        /// <summary>
        /// Only AuthenticationStateChanged is handled; all other event types are ignored.
        /// </summary>
        private void DomainEvent(DomainEventArgs e)
        {
            switch (e.Type)
            {
                case DomainEventType.AuthenticationStateChanged:                    
                    // Dropping the cached list after service authentication releases its entries and
                    // makes the next access, which the change notice asks for, fetch contacts again.
                    var state = e.Data as AuthenticationState?;
                    // The "as" cast gives null when Data is not an AuthenticationState, so only a
                    // real Authenticated value triggers the reload.
                    if (state != null && state == AuthenticationState.Authenticated)
                    {
                        if (_invitationContacts != null)
                        {
                            _invitationController.Release(_invitationContacts.SourceCollection.OfType<SimpleContactViewModel>());
                        }
                        _invitationContacts = null;
                        RaisePropertyChanged(() => InvitationContacts);
                    }                    
                    break;
            }
        }

        /// <summary>
        /// The predicate reads the field each time it runs. Null or empty text shows everything,
        /// Self included. Otherwise it keeps only non-Self items whose Callable.Name contains the
        /// text, ignoring case through ToLower. Example: "an" matches "Dana" but not an item whose
        /// Callable or Name is null.
        /// </summary>
        private void UpdateSelectedInvitationTargetFilter()
        {
            InvitationContacts.Filter = x =>
            {
                if (!string.IsNullOrEmpty(_invitationTargetFilterText))
                {
                    var item = x as SimpleContactViewModel;
                    return item?.Callable?.Name == null ? false : item.Callable.Name.ToLower().Contains(_invitationTargetFilterText.ToLower()) && !item.IsSelf;
                }

                return true;
            };
        }

        /// <summary>
        /// Any other string is ignored. Clearing the filter when the picker closes means the full
        /// list is shown the next time it opens.
        /// </summary>
        private void ProcessNotificationMessage(string msg)
        {
            if (msg == "SelectInvitationTargetViewClosed")
            {
                InvitationTargetFilterText = null;
            }
        }
    }
}
