/*
 * Compares the running assembly version with what the update service reports. If a newer version
 * exists, it shows the update dialog. If the dialog started the installer, it asks the shell to
 * close through the MVVM Light messenger. Automatic checks stay silent when there is nothing
 * newer.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Presentation.Factories;
using PeltaNo.Sky.Presentation.Localization;
using PeltaNo.Sky.Presentation.Services;
using PeltaNo.Sky.Presentation.Utility;
using PeltaNo.Sky.Presentation.ViewModels;

namespace PeltaNo.Sky.Presentation.Controllers
{
    /// <summary>
    /// Offers a newer version in the update dialog; once its installer runs, the application
    /// closes so the installer can replace it.
    /// </summary>
    public class SoftwareUpdateController : ControllerBase
    {
        private readonly ISoftwareUpdate _softwareUpdate;
        private readonly IViewModelFactory _viewModelFactory;
        private readonly IViewService _viewService;

        public SoftwareUpdateController(ISoftwareUpdate softwareUpdate, IViewModelFactory viewModelFactory, IViewService viewService)
        {
            if (softwareUpdate == null)
            {
                throw new ArgumentNullException("softwareUpdate");
            }
            if (viewModelFactory == null)
            {
                throw new ArgumentNullException("viewModelFactory");
            }
            if (viewService == null)
            {
                throw new ArgumentNullException("viewService");
            }
            _softwareUpdate = softwareUpdate;
            _viewModelFactory = viewModelFactory;
            _viewService = viewService;
        }

        /// <summary>
        /// Only a check the user asked for reports that there is nothing newer.
        /// </summary>
        public void CheckForUpdates(ViewModelBase owner, bool userInitiated)
        {
            // The current version comes from AssemblyMetadata.Version. The Version constructor
            // throws if that string is not a valid version.
            if (!_softwareUpdate.IsNewerVersionAvailable(new Version(AssemblyMetadata.Version)))
            {
                if (userInitiated)
                {
                    _viewService.Information(owner, TextResolver.Get("NoUpdateAvailable"));
                }
                return;
            }

            var softwareUpdateViewModel = _viewModelFactory.Create<SoftwareUpdateViewModel>();
            _viewService.ShowDialog(owner, softwareUpdateViewModel);
            // InstallerStarted is read after the dialog returns and before the view model is
            // released, because the instance should not be used after Release.
            bool installerStarted = softwareUpdateViewModel.InstallerStarted;
            _viewModelFactory.Release(softwareUpdateViewModel);

            if (installerStarted)
            {
                // The shell is closed only through the "CloseShell" message, which any registered
                // recipient receives.
                Messenger.Default.Send("CloseShell");
            }
        }
    }
}
