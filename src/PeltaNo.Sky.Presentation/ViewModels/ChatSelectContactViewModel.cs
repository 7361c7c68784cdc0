/*
 * Lists only the contacts and meetings that can chat, and starts a chat with the one the user
 * picks. Picking closes the list through the shell, then broadcasts the pick on the default
 * messenger to whichever view model starts the chat.
 */
using System;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Presentation.Services;

namespace PeltaNo.Sky.Presentation.ViewModels
{
    /// <summary>
    /// Picker for starting a chat: the contacts and meetings that can chat.
    /// </summary>
    public class ChatSelectContactViewModel : CallableFilterViewModel
    {
        private readonly IShell shell;

        public ChatSelectContactViewModel(ObservableCollection<CallableViewModel> contacts, ObservableCollection<CallableViewModel> meetings, IShell shell)
            : base(contacts, meetings)
        {
            if (shell == null)
            {
                throw new ArgumentNullException("shell");
            }
            this.shell = shell;

            // The command is disabled for a null parameter, so Select always gets a view model.
            SelectCommand = new RelayCommand<CallableViewModel>(Select, x => x != null);
        }

        public RelayCommand<CallableViewModel> SelectCommand { get; private set; }

        protected override bool IsOffered(CallableViewModel viewModel)
        {
            // Filters on CanChat alone; nothing else about the callable is tested.
            return viewModel.CanChat;
        }

        private void Select(CallableViewModel viewModel)
        {
            // SkyMenuViewModel joins the conversation and selects the chat.
            shell.HideChatSelectList();
            Messenger.Default.Send(new NotificationMessage<Callable>(viewModel.Callable, "StartChatRequested"));
        }
    }
}
