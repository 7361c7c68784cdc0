/*
 * Opens WPF windows, dialogs and message boxes on behalf of view models, creating windows through
 * the view factory and keeping each open one in a list. That list is used to find an owner window
 * by view model and to keep Show(viewModel) to one window per view model type. On close, plain
 * windows release their view model and window; dialogs release only the window, so this service
 * never releases a dialog's view model. Any owner lookup that finds nothing falls back to the main
 * window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using GalaSoft.MvvmLight;

using PeltaNo.Sky.Presentation.Factories;
using PeltaNo.Sky.Presentation.Localization;
using PeltaNo.Sky.Presentation.Services;
using PeltaNo.Sky.Presentation.Views;

namespace PeltaNo.Sky.Services
{
	/// <summary>
	/// Opens windows, dialogs and message boxes for view models.
	/// </summary>
	public class ViewService : IViewService
	{
		private readonly IViewFactory viewFactory;
		private readonly IViewModelFactory viewModelFactory;
		private readonly Window mainWindow;
		private readonly string msgboxCaption;
		/// <summary>
		/// Windows opened through Show and ShowDialog; each is added before it is shown and removed
		/// in ReleaseWindow when it closes.
		/// </summary>
		private readonly List<Window> windows;

		/// <summary>
		/// Initializes a new instance of the <see cref="ViewService"/> class.
		/// </summary>
		/// <param name="viewFactory">The view factory.</param>
		/// <param name="viewModelFactory">The view model factory.</param>
		/// <param name="mainWindow">The main window.</param>
		public ViewService(IViewFactory viewFactory, IViewModelFactory viewModelFactory, Window mainWindow)
		{
			if (mainWindow == null)
			{
				throw new ArgumentNullException("mainWindow");
			}

			if (viewFactory == null)
			{
				throw new ArgumentNullException("viewFactory");
			}

			if (viewModelFactory == null)
			{
				throw new ArgumentNullException("viewModelFactory");
			}

			this.viewFactory = viewFactory;
			this.viewModelFactory = viewModelFactory;
			this.mainWindow = mainWindow;
			// The caption is read once here and used for every message box from this service.
			msgboxCaption = TextResolver.AppName;
			windows = new List<Window>();
		}

		public void Show(ViewModelBase ownerViewModel, ViewModelBase viewModel)
		{
			if (viewModel == null)
			{
				throw new ArgumentNullException("viewModel");
			}

			Window window = viewFactory.CreateWindow(viewModel);
			// Subscribed before showing, so closing the window releases both its view model and
			// the window.
			window.Closed += WindowClosed;
			windows.Add(window);
			// Owner is the window whose DataContext is ownerViewModel, or the main window if none
			// matches.
			window.Owner = FindOwnerWindow(ownerViewModel);
			window.Show();
		}

		public void Show(ViewModelBase viewModel)
		{
			if (viewModel == null)
			{
				throw new ArgumentNullException("viewModel");
			}

			// Only one window per view model type: a second request activates the existing one and
			// the passed view model is released, not shown.
			Window existing = windows.FirstOrDefault(w => w.DataContext.GetType() == viewModel.GetType());
			// The type check also matches windows opened through the owner overload or ShowDialog,
			// as long as they are still open.
			if (existing != null)
			{
				viewModelFactory.Release(viewModel);
				existing.Activate();
				return;
			}

			Window window = viewFactory.CreateWindow(viewModel);
			window.Closed += WindowClosed;
			windows.Add(window);
			// No owner is set on this path, unlike the owner overload.
			window.Show();
		}

		public bool? ShowDialog(ViewModelBase ownerViewModel, ViewModelBase viewModel)
		{
			if (viewModel == null)
			{
				throw new ArgumentNullException("viewModel");
			}

			Window window = viewFactory.CreateWindow(viewModel);
			// Dialogs get DialogWindowClosed, which releases the window but not the view model, so
			// the view model remains alive after ShowDialog returns.
			window.Closed += DialogWindowClosed;
			windows.Add(window);
			window.Owner = FindOwnerWindow(ownerViewModel);
			return window.ShowDialog();
		}

		public bool? OpenFileDialog(ViewModelBase ownerViewModel, Microsoft.Win32.OpenFileDialog dlg)
		{
			Window owner = FindOwnerWindow(ownerViewModel);
			// Same owner lookup as for windows; a null ownerViewModel makes the main window the
			// owner.
			return dlg.ShowDialog(owner);
		}

		public bool? SaveFileDialog(ViewModelBase ownerViewModel, Microsoft.Win32.SaveFileDialog dlg)
		{
			Window owner = FindOwnerWindow(ownerViewModel);
			return dlg.ShowDialog(owner);
		}

		public MessageBoxResult MessageBox(ViewModelBase ownerViewModel, string message, MessageBoxButton button, MessageBoxImage icon)
		{
			// Every typed helper below routes here, so all of them share the app-name caption and
			// the owner fallback.
			return System.Windows.MessageBox.Show(FindOwnerWindow(ownerViewModel), message, msgboxCaption, button, icon);
		}

		public MessageBoxResult Error(ViewModelBase ownerViewModel, string message)
		{
			return MessageBox(ownerViewModel, message, MessageBoxButton.OK, MessageBoxImage.Error);
		}

		public void Error(string message)
		{
			// This overload always uses the main window as owner, with no view model lookup.
			System.Windows.MessageBox.Show(mainWindow, message, msgboxCaption, MessageBoxButton.OK, MessageBoxImage.Error);
		}

		public MessageBoxResult Warning(ViewModelBase ownerViewModel, string message)
		{
			return MessageBox(ownerViewModel, message, MessageBoxButton.OK, MessageBoxImage.Warning);
		}

		public MessageBoxResult Information(ViewModelBase ownerViewModel, string message)
		{
			return MessageBox(ownerViewModel, message, MessageBoxButton.OK, MessageBoxImage.Information);
		}

		public MessageBoxResult QuestionYesNo(ViewModelBase ownerViewModel, string message)
		{
			return MessageBox(ownerViewModel, message, MessageBoxButton.YesNo, MessageBoxImage.Question);
		}

		public MessageBoxResult QuestionYesNoCancel(ViewModelBase ownerViewModel, string message)
		{
			return MessageBox(ownerViewModel, message, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
		}

		public bool ShowVideoCaptureError()
		{
			// The dialog is created straight from the factory and is not added to the tracked
			// windows; only a true result gives true, so false and null both give false.
			bool? result = viewFactory.Create<VideoCaptureError>().ShowDialog();
			return result == true;
		}

		private Window FindOwnerWindow(ViewModelBase viewModel)
		{
			// Matches by reference on DataContext, e.g. a view model shown in two windows resolves
			// to the first one still in the list; a null view model skips the search.
			Window owner = viewModel == null ? null : windows.FirstOrDefault(x => x.DataContext == viewModel);
			if (owner == null)
			{
				owner = mainWindow;
			}

			return owner;
		}

		private void DialogWindowClosed(object sender, EventArgs e)
		{
			Window window = (Window)sender;
			ReleaseWindow(window);
		}

		private void WindowClosed(object sender, EventArgs e)
		{
			Window window = (Window)sender;
			// A DataContext that is not a ViewModelBase is skipped, and only the window itself is
			// released.
			ViewModelBase viewModel = window.DataContext as ViewModelBase;
			if (viewModel != null)
			{
				// The view model is released before the window, while the window still holds it as
				// DataContext.
				viewModelFactory.Release(viewModel);
			}

			ReleaseWindow(window);
		}

		private void ReleaseWindow(Window window)
		{
			// DataContext is cleared before the window goes back to the factory, so the window no
			// longer references the released view model.
			window.DataContext = null;
			window.Closed -= DialogWindowClosed;
			windows.Remove(window);
			viewFactory.Release(window);
		}
	}
}
