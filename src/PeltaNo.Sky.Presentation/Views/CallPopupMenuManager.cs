using System;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;

namespace PeltaNo.Sky.Presentation.Views
{
	/// <summary>
	/// Keeps at most one PopupCallMenuWindow open for the side menu's list items.
	/// </summary>
	public class CallPopupMenuManager
	{
		private PopupCallMenuWindow _popupMenu;

		public bool IsOpen
		{
			get { return _popupMenu != null; }
		}

		public object PopupDataContext
		{
			get { return _popupMenu != null ? _popupMenu.DataContext : null; }
		}

		public void ShowPopupMenu(FrameworkElement origin, object dataContext, bool dontCloseWhenRemovingFavorite)
		{
			ClosePopupMenu();
			_popupMenu = new PopupCallMenuWindow(origin, dontCloseWhenRemovingFavorite)
			             {
				             DataContext = dataContext,
				             Owner = Window.GetWindow(origin)
			             };
			_popupMenu.Closed += PopupMenuClosed;
			_popupMenu.Show();
		}

		public void ClosePopupMenu()
		{
			if (_popupMenu != null)
			{
				_popupMenu.RequestClose();
			}
		}

		/// <summary>
		/// An item replaced in its list keeps its open menu, which then acts on the new item.
		/// </summary>
		public void ReplaceDataContext(object oldViewModel, object newViewModel)
		{
			if (_popupMenu != null && ReferenceEquals(_popupMenu.DataContext, oldViewModel))
			{
				_popupMenu.DataContext = newViewModel;
			}
		}

		private void PopupMenuClosed(object sender, EventArgs e)
		{
			var popupMenu = (PopupCallMenuWindow)sender;
			popupMenu.Closed -= PopupMenuClosed;
			// The window registers for domain events when created; a closed menu stops listening.
			Messenger.Default.Unregister(popupMenu);
			if (ReferenceEquals(_popupMenu, popupMenu))
			{
				_popupMenu = null;
			}
		}
	}
}
