/*
 * Gives a filtered, sorted view over two live collections of callable view models, rebuilt lazily.
 * A change to either source collection or to the filter text drops the cached list and raises a
 * change for Items. The next read of Items rebuilds the list from the subclass's IsOffered rule
 * and the text match. Cleanup must be called to detach the handlers from the source collections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using GalaSoft.MvvmLight;

namespace PeltaNo.Sky.Presentation.ViewModels
{
    /// <summary>
    /// Base of the pickers that list the side menu's contacts and meetings filtered by a search
    /// text; the list follows the side menu's collections as their items are replaced.
    /// </summary>
    public abstract class CallableFilterViewModel : ViewModelBase
    {
        private readonly ObservableCollection<CallableViewModel> contacts;
        private readonly ObservableCollection<CallableViewModel> meetings;
        private string filterText;
        private List<CallableViewModel> items;

        protected CallableFilterViewModel(ObservableCollection<CallableViewModel> contacts, ObservableCollection<CallableViewModel> meetings)
        {
            if (contacts == null)
            {
                throw new ArgumentNullException("contacts");
            }
            if (meetings == null)
            {
                throw new ArgumentNullException("meetings");
            }

            this.contacts = contacts;
            this.meetings = meetings;
            // These handlers keep this object reachable from the source collections until Cleanup
            // removes them.
            contacts.CollectionChanged += SourceChanged;
            meetings.CollectionChanged += SourceChanged;
        }

        public override void Cleanup()
        {
            base.Cleanup();
            contacts.CollectionChanged -= SourceChanged;
            meetings.CollectionChanged -= SourceChanged;
        }

        public string FilterText
        {
            get { return filterText; }
            set
            {
                // Setting the same text again raises nothing and forces no rebuild.
                if (filterText == value)
                {
                    return;
                }
                filterText = value;
                RaisePropertyChanged(() => FilterText);
                Refresh();
            }
        }

        /// <summary>
        /// Contacts and meetings that the picker offers and whose name or description holds the
        /// filter text (any case), sorted by name.
        /// </summary>
        public IEnumerable<CallableViewModel> Items
        {
            get
            {
                if (items == null)
                {
                    // A null or empty filter matches every offered item. Otherwise the text is
                    // lowered once, and each lowered name and description is checked with
                    // Contains. Example: the filter "Ab" matches the name "Lab Room" because "lab
                    // room" contains "ab".
                    var text = string.IsNullOrEmpty(filterText) ? null : filterText.ToLower();
                    // OrderBy is stable, so items with equal names keep contacts ahead of
                    // meetings. A null name sorts before any other name.
                    items = contacts.Concat(meetings)
                                    .Where(x => IsOffered(x) && (text == null || (x.Name ?? string.Empty).ToLower().Contains(text) || (x.Description ?? string.Empty).ToLower().Contains(text)))
                                    .OrderBy(x => x.Name)
                                    .ToList();
                }
                return items;
            }
        }

        protected abstract bool IsOffered(CallableViewModel viewModel);

        private void SourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Refresh();
        }

        private void Refresh()
        {
            // The cache is cleared before the event is raised, so a binding that re-reads Items
            // gets the rebuilt list.
            items = null;
            RaisePropertyChanged(() => Items);
        }
    }
}
