using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Threading;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;

namespace PeltaNo.Sky.Presentation.ViewModels
{
    /// <summary>
    /// View model of the call statistics window. While it lives the engine sends statistics, and
    /// each report replaces the one shown.
    /// </summary>
    public class CallStatisticsViewModel : ViewModelBase
    {
        private readonly IDiagnosticService diagnosticService;
        private CallStatistics statistics;

        public CallStatisticsViewModel(IDiagnosticService diagnosticService)
        {
            if (diagnosticService == null)
            {
                throw new ArgumentNullException("diagnosticService");
            }
            this.diagnosticService = diagnosticService;

            ToggleAdvancedStatisticsCommand = new RelayCommand(diagnosticService.ToggleAdvancedStatistics);

            diagnosticService.CallStatisticsReceived += OnCallStatisticsReceived;
            diagnosticService.ReceiveCallStatisticsData = true;
        }

        /// <summary>
        /// Switches the engine's advanced statistics on or off.
        /// </summary>
        public RelayCommand ToggleAdvancedStatisticsCommand { get; private set; }

        /// <summary>
        /// The latest report (audio, video and presentation, each received and sent, and the
        /// totals); null until the first arrives.
        /// </summary>
        public CallStatistics Statistics
        {
            get { return statistics; }
            private set
            {
                statistics = value;
                RaisePropertyChanged(() => Statistics);
            }
        }

        /// <summary>
        /// Stops the reports when the window closes.
        /// </summary>
        public override void Cleanup()
        {
            base.Cleanup();
            diagnosticService.CallStatisticsReceived -= OnCallStatisticsReceived;
            diagnosticService.ReceiveCallStatisticsData = false;
        }

        private void OnCallStatisticsReceived(object sender, CallStatistics e)
        {
            // The reports arrive on the engine's thread.
            DispatcherHelper.CheckBeginInvokeOnUI(() => Statistics = e);
        }
    }
}
