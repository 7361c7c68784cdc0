/*
 * Opens and tracks windows for view models, using an injected view factory to create each window
 * and releasing windows and view models when they close. Every window it opens is kept in a list.
 * That list lets Show(viewModel) reuse an open window of the same view model type. It also lets
 * FindOwnerWindow turn an owner view model into its window, with the main window as fallback.
 * Message boxes and file dialogs are parented the same way.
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
using Microsoft.Win32;

namespace PeltaNo.Sky.Services
{
	public class ViewService : IViewService
	{
		readonly IViewFactory viewFactory;
		readonly IViewModelFactory viewModelFactory;
		readonly Window mainWindow;
		readonly string msgboxCaption;
		readonly List<Window> windows;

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
			msgboxCaption = TextResolver.AppName; // Caption same as main window

			windows = new List<Window>();
		}

		/// <summary>
		/// Opens a modeless window owned by the window of ownerViewModel; several windows for the
		/// same view model type may coexist here.
		/// </summary>
		public void Show(ViewModelBase ownerViewModel, ViewModelBase viewModel)
		{
			if (viewModel == null)
			{
				throw new ArgumentNullException("viewModel");
			}

			// Always create a new instance
			var window = viewFactory.CreateWindow(viewModel);
			window.Closed += WindowClosed;
			windows.Add(window);
			window.Owner = FindOwnerWindow(ownerViewModel);
			window.Show();
		}

		public void Show(ViewModelBase viewModel)
		{
			if (viewModel == null)
			{
				throw new ArgumentNullException("viewModel");
			}

			// Check if an instance already exists
			var existingWindow = windows.FirstOrDefault(w => w.DataContext.GetType() == viewModel.GetType());
			if (existingWindow != null)
			{
				// The passed view model is not shown, so it is released
				viewModelFactory.Release(viewModel);
				// Get in front of other windows, restoring if necessary
				existingWindow.Activate();
			}
			else
			{
				var window = viewFactory.CreateWindow(viewModel);
				// Unlike the owner overload, this window gets no Owner.
				window.Closed += WindowClosed;
				windows.Add(window);
				window.Show();
			}
		}

		public bool? ShowDialog(ViewModelBase ownerViewModel, ViewModelBase viewModel)
		{
			if (viewModel == null)
			{
				throw new ArgumentNullException("viewModel");
			}

			var window = viewFactory.CreateWindow(viewModel);
			// Only the window is released on close; the dialog's view model is not passed to
			// viewModelFactory.Release.
			window.Closed += DialogWindowClosed;
			windows.Add(window);
			window.Owner = FindOwnerWindow(ownerViewModel);

			// Blocks until the dialog closes and returns its DialogResult.
			return window.ShowDialog();
		}

		public bool? OpenFileDialog(ViewModelBase ownerViewModel, OpenFileDialog dlg)
		{
			var window = FindOwnerWindow(ownerViewModel);
			return dlg.ShowDialog(window);
		}

		public bool? SaveFileDialog(ViewModelBase ownerViewModel, SaveFileDialog dlg)
		{
			var window = FindOwnerWindow(ownerViewModel);
			return dlg.ShowDialog(window);
		}

		public MessageBoxResult MessageBox(ViewModelBase ownerViewModel, string message, MessageBoxButton button, MessageBoxImage icon)
		{
			var window = FindOwnerWindow(ownerViewModel);

			return System.Windows.MessageBox.Show(window, message, msgboxCaption, button, icon);
		}

		public MessageBoxResult Error(ViewModelBase ownerViewModel, string message)
		{
			return MessageBox(ownerViewModel, message, MessageBoxButton.OK, MessageBoxImage.Error);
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

		/// <summary>
		/// The error window is not tracked in the list; only a DialogResult of true returns true,
		/// while false or null returns false.
		/// </summary>
		public bool ShowVideoCaptureError()
		{
			var errorScreen = viewFactory.Create<VideoCaptureError>();
			var result = errorScreen.ShowDialog();
			if (result.HasValue && result.Value)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// A null owner view model, or one whose window is not tracked, gives the main window.
		/// </summary>
		Window FindOwnerWindow(ViewModelBase viewModel)
		{
			// Find window with its DataContext matching viewModel
			var ownerWindow = viewModel == null ? null : windows.FirstOrDefault(x => x.DataContext == viewModel);
			return ownerWindow ?? mainWindow; // Default to the main window as the owner
		}

		void DialogWindowClosed(object sender, EventArgs e)
		{
			var window = (Window)sender;
			ReleaseWindow(window);
		}

		/// <summary>
		/// Handles modeless windows: releases the bound view model through the factory, then the
		/// window itself.
		/// </summary>
		void WindowClosed(object sender, EventArgs e)
		{
			var window = (Window)sender;

			// Release DataContext (view model)
			var viewModel = window.DataContext as ViewModelBase;
			if (viewModel != null) // Can't be null, but to be safe
			{
				viewModelFactory.Release(viewModel);
			}

			ReleaseWindow(window);
		}

		void ReleaseWindow(Window window)
		{
			// DataContext is cleared before the window goes back to the factory; removing it from
			// the list keeps FindOwnerWindow and the type check from finding a closed window.
			window.DataContext = null;
			window.Closed -= DialogWindowClosed;

			windows.Remove(window);
			viewFactory.Release(window);
		}
	}
}
