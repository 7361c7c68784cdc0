using System.Windows;
using GalaSoft.MvvmLight;

namespace PeltaNo.Sky.Presentation.Services
{
    /// <summary>
    /// Opens windows, dialogs and message boxes for view models; an owner view model places the
    /// window over the owner's window.
    /// </summary>
    public interface IViewService
    {
        void Show(ViewModelBase ownerViewModel, ViewModelBase viewModel);

        void Show(ViewModelBase viewModel);

        bool? ShowDialog(ViewModelBase ownerViewModel, ViewModelBase viewModel);

        bool? OpenFileDialog(ViewModelBase ownerViewModel, Microsoft.Win32.OpenFileDialog dlg);

        bool? SaveFileDialog(ViewModelBase ownerViewModel, Microsoft.Win32.SaveFileDialog dlg);

        MessageBoxResult MessageBox(ViewModelBase ownerViewModel, string message, MessageBoxButton button, MessageBoxImage icon);

        MessageBoxResult Error(ViewModelBase ownerViewModel, string message);

        void Error(string message);

        MessageBoxResult Warning(ViewModelBase ownerViewModel, string message);

        MessageBoxResult Information(ViewModelBase ownerViewModel, string message);

        MessageBoxResult QuestionYesNo(ViewModelBase ownerViewModel, string message);

        MessageBoxResult QuestionYesNoCancel(ViewModelBase ownerViewModel, string message);

        bool ShowVideoCaptureError();
    }
}
