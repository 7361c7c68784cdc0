using System;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Presentation.ViewModels;

namespace PeltaNo.Sky.Presentation.Messaging
{
    /// <summary>
    /// Asks the side menu for the chat view model of a callable, handed back through Callback.
    /// </summary>
    public class RequestChatViewModelMessage
    {
        public Callable Callable { get; set; }

        public Action<ChatViewModel> Callback { get; set; }
    }
}
