/*
 * Owner changes move the MvvmLight registration from the old token to the new one, so only string
 * messages sent with the current Owner as token reach ProcessNotificationMessage, which queues the
 * scroll on the dispatcher. The history request comes from the ScrollChanged handler, and copy
 * clicks pass the clicked row's message to whatever command is bound to CopyMessageCommand.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using PeltaNo.Sky.Presentation.ViewModels;

namespace PeltaNo.Sky.Presentation.Views
{
	/// <summary>
	/// The messages of one conversation (DataContext ChatViewModel), used by the side menu and the
	/// in-call chat. Owner is the view model that sends "ScrollLastChatMessageIntoView" with itself
	/// as the token; CopyMessageCommand receives the message to copy. Scrolling to the top asks
	/// for older history.
	/// </summary>
	public partial class ChatView : UserControl
	{
		/// <summary>
		/// PropertyMetadata routes every change of Owner, including setting it to null, through
		/// OwnerChanged.
		/// </summary>
		public static readonly DependencyProperty OwnerProperty =
			DependencyProperty.Register("Owner", typeof(object), typeof(ChatView), new PropertyMetadata(null, OwnerChanged));

		public static readonly DependencyProperty CopyMessageCommandProperty =
			DependencyProperty.Register("CopyMessageCommand", typeof(ICommand), typeof(ChatView));

		public ChatView()
		{
			InitializeComponent();
		}

		public object Owner
		{
			get { return GetValue(OwnerProperty); }
			set { SetValue(OwnerProperty, value); }
		}

		public ICommand CopyMessageCommand
		{
			get { return (ICommand)GetValue(CopyMessageCommandProperty); }
			set { SetValue(CopyMessageCommandProperty, value); }
		}

		public void ScrollToLastMessage()
		{
			// Items is the view the list shows, so the last entry is the bottom row; with no items
			// nothing scrolls.
			var last = messages.Items.Cast<object>().LastOrDefault();
			if (last != null)
			{
				messages.ScrollIntoView(last);
			}
		}

		private static void OwnerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var view = (ChatView)d;
			if (e.OldValue != null)
			{
				// Unregistering by the old token first stops a view that got a new Owner from
				// still reacting to the previous owner's messages.
				Messenger.Default.Unregister<string>(view, e.OldValue, view.ProcessNotificationMessage);
			}
			if (e.NewValue != null)
			{
				Messenger.Default.Register<string>(view, e.NewValue, view.ProcessNotificationMessage);
			}
		}

		private void ProcessNotificationMessage(string msg)
		{
			if (msg == "ScrollLastChatMessageIntoView")
			{
				// BeginInvoke puts the scroll behind pending dispatcher work, so a message just
				// added to the bound collection can be laid out before ScrollIntoView looks for
				// it.
				Dispatcher.BeginInvoke(new System.Action(ScrollToLastMessage));
			}
		}

		private void MessagesScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			var chat = DataContext as ChatViewModel;
			// Both offset tests are needed: VerticalChange < 0 means the user moved up, so events
			// that report offset 0 without an upward move do not ask for history. CanExecute lets
			// the command refuse repeated requests.
			if (chat != null && e.VerticalOffset == 0 && e.VerticalChange < 0 && chat.RetrieveHistoryCommand.CanExecute(null))
			{
				chat.RetrieveHistoryCommand.Execute(null);
			}
		}

		private void CopyMessageClick(object sender, RoutedEventArgs e)
		{
			// The copy button sits inside a message row, so its DataContext is that row's message,
			// which becomes the command parameter.
			var message = ((FrameworkElement)sender).DataContext;
			if (CopyMessageCommand != null && CopyMessageCommand.CanExecute(message))
			{
				CopyMessageCommand.Execute(message);
			}
		}
	}
}
