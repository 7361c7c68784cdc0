using System;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;

namespace PeltaNo.Sky.Presentation.Services
{
    /// <summary>
    /// Hands every published domain event to EventPublished subscribers and to the view models
    /// registered on the default messenger, on the UI thread when there is one, since the
    /// listeners change bound collections. BeginInvoke keeps the order and does not block a
    /// publisher that holds a lock the UI thread may wait for.
    /// </summary>
    public class DomainEventManager : IDomainEventManager
    {
        public event EventHandler<DomainEventArgs> EventPublished = delegate { };

        public void Publish(DomainEventType type, object data = null)
        {
            var e = new DomainEventArgs(type, data);
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(() => Send(e)));
                return;
            }

            Send(e);
        }

        private void Send(DomainEventArgs e)
        {
            EventPublished(this, e);
            Messenger.Default.Send(e);
        }
    }
}
