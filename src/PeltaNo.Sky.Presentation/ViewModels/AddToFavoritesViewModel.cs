using System;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight.CommandWpf;
using PeltaNo.Sky.Domain.Services;

namespace PeltaNo.Sky.Presentation.ViewModels
{
    /// <summary>
    /// Picker for adding favorites: the contacts and meetings that are not favorites yet.
    /// </summary>
    public class AddToFavoritesViewModel : CallableFilterViewModel
    {
        private readonly ICallableRepository callableRepository;

        public AddToFavoritesViewModel(ObservableCollection<CallableViewModel> contacts, ObservableCollection<CallableViewModel> meetings, ICallableRepository callableRepository)
            : base(contacts, meetings)
        {
            if (callableRepository == null)
            {
                throw new ArgumentNullException("callableRepository");
            }
            this.callableRepository = callableRepository;

            AddCommand = new RelayCommand<CallableViewModel>(Add, x => x != null);
        }

        public RelayCommand<CallableViewModel> AddCommand { get; private set; }

        protected override bool IsOffered(CallableViewModel viewModel)
        {
            return !viewModel.IsFavorite && viewModel.CallableId != null;
        }

        private void Add(CallableViewModel viewModel)
        {
            // The side menu replaces the item when the repository reports the change, and the list
            // here follows.
            callableRepository.AddToFavorites(viewModel.CallableId);
        }
    }
}
