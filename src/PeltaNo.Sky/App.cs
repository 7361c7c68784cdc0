/*
 * Starts the WPF application and lets only one copy of it run. It reads the command line into an
 * optional dial string or an autostart flag. A named mutex decides which copy is first; a later
 * copy sends its dial string, or an activate command, over a named pipe to the running one and
 * shuts down. The first copy sets up exception handling, logging, culture, the Windsor container,
 * settings, the shell window and the cloud service, and only then starts listening for those pipe
 * messages. On exit it saves settings, updates the login Run entry, releases the mutex and
 * disposes the container.
 */
namespace PeltaNo.Sky
{
    using Castle.Windsor;
    using GalaSoft.MvvmLight.Messaging;
    using GalaSoft.MvvmLight.Threading;
    using PeltaNo.Sky.Data;
    using PeltaNo.Sky.Domain.Services;
    using PeltaNo.Sky.Presentation;
    using Microsoft.Win32;
    using NLog;
    using NLog.Config;
    using NLog.Targets;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Threading;
    using Window = System.Windows.Window;
    using Presentation.ViewModels;
    using Domain.ValueTypes;
    using System.Text;
    using PeltaNo.Sky.Presentation.Localization;
    using System.ComponentModel;
    using System.Globalization;
    using WPFLocalizeExtension.Engine;
    using Presentation.Services;
    using Services;
    using System.Linq.Expressions;
    using PeltaNo.Sky.Presentation.Utility;

    public partial class App : Application
    {
        static App()
        {
            // Runs once, before any App instance code. It captures the UI thread's dispatcher so
            // that DispatcherHelper.RunAsync, called from the pipe listener thread in
            // ActOnMessage, can post work back to the UI thread.
            DispatcherHelper.Initialize();
        }

        private readonly ExceptionHandlingService _exceptionHandlingService = new ExceptionHandlingService();

        public App()
        {
            // Created in the constructor so that OnStartup can send to an already running instance
            // before any other setup happens.
            applicationMessenger = new ApplicationMessenger(this);
            // Closing the shell ends the application, which leads to OnExit.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
        }

        private static readonly Logger logger = LogManager.GetLogger(typeof(App).Name);

        private Container container;
        private SingleInstanceManager singleInstanceManager;
        private readonly ApplicationMessenger applicationMessenger;
        /// <summary>
        /// Sent when a later copy has no dial string. ActOnMessage then only brings the window
        /// forward and queues no call.
        /// </summary>
        private const string cmdActivate = "cmd:Activate";

        private bool autoStarted = false;
        /// <summary>
        /// Set from the ClosingMinimizesInstead setting in LoadSettings.
        /// </summary>
        private bool openToTrayIcon;

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            string dialString = null;

            if (e.Args.Length == 1 && e.Args[0] == "/autostart")
            {
                autoStarted = true;
            }
            else
            {
                // A single argument other than "/d" (the video debug console, see Shell) is taken
                // as the dial link. Otherwise the value after "/dial" is used, or null when there is none.
                var arg = e.Args.Length == 1 && e.Args[0] != "/d" ? e.Args[0] : GetCommandLineParameterValue("/dial");
                if (arg != null)
                {
                    var tokens = arg.Split(new string[] { "//" }, StringSplitOptions.RemoveEmptyEntries);
                    if (tokens.Length == 2)
                    {
                        // Lower-casing makes the protocol check case-insensitive, so "SIP:" also
                        // matches.
                        var protocol = tokens[0].ToLower();
                        if (protocol == "sip:" || protocol == "peltano:" || protocol == "peltanovideo:")
                            dialString = tokens[1];
                    }

                    if (dialString == null)
                        dialString = arg;

                    dialString = dialString.TrimEnd('/');
                    // Removes the literal text ";guest=" wherever it occurs. Any text after it
                    // stays in the dial string.
                    dialString = dialString.Replace(";guest=", string.Empty);
                }
            }

            singleInstanceManager = new SingleInstanceManager(this);
            // False means another process already owns the mutex. This copy then exits before the
            // container or logging exist, which is why OnExit checks container for null.
            if (!singleInstanceManager.CreateMutex())
            {
                string message = dialString ?? cmdActivate;
                // Send waits up to five seconds for the running copy and swallows any failure, so
                // shutdown goes ahead either way.
                applicationMessenger.Send(message);
                Shutdown();
                return;
            }

            // OnStartup is async void, so WPF does not wait for it. Everything below runs only
            // after the exception handling service has initialized. It keeps the logs of the
            // previous session, so only the first instance may run it.
            await _exceptionHandlingService.Initialize();

            // Replaces the whole NLog configuration with a single file target. The version and
            // culture lines below are the first entries written under it.
            ConfigureReleaseLogging();

            // display version and current time in local time
            logger.Info(string.Format("{0} version: {1}", TextResolver.AppName, AssemblyMetadata.Version));
            // The fixed en-US culture keeps the timestamp format the same whatever the user's
            // locale is.
            logger.Info(string.Format("Log started on: {0} (all times are local)", DateTime.Now.ToString(new CultureInfo("en-US"))));

            // display the current culture
            CultureInfo culture = CultureInfo.CurrentUICulture;
            // Makes WPFLocalizeExtension bindings resolve their strings in the OS UI language.
            LocalizeDictionary.Instance.Culture = culture;
            logger.Info("Current culture is {0} \"{1}\"", culture.Name, culture.EnglishName);

            container = new Container();
            // Bootstrap must run before any Resolve call. Every later method in this class
            // resolves from the container.
            container.Bootstrap();

            // Runs before the shell is resolved, so the loaded settings, or the defaults after a
            // load error, are in place when the shell and its view model are built.
            LoadSettings();

            MainWindow = container.Resolve<Presentation.Views.Shell>();
            var viewModel = container.Resolve<ShellViewModel>();
            MainWindow.DataContext = viewModel;
            // Copies the view model's key bindings onto the window so they work anywhere in the
            // shell.
            MainWindow.InputBindings.AddRange(viewModel.InputBindings);
            MainWindow.Closing += ShellClosing;

            var cloudService = container.Resolve<CloudService>();
            cloudService.Start();
            container.Release(cloudService);

            if (autoStarted)
            {
                autoStarted = false;
            }

            MainWindow.Show();

            if (dialString != null)
            {
                // Queued only after Show, so the shell exists when the call is queued and the
                // DialStringReceived message goes out.
                QueueReceivedDialString(dialString);
            }
            
            // Starts last. A dial string forwarded by a later copy is therefore handled only after
            // the container and main window exist.
            applicationMessenger.StartListening();
        }

        private void ShellClosing(object sender, CancelEventArgs e)
        {
            // Each use here resolves, reads InCall and releases, so no reference to the call
            // manager is held between uses.
            var callManager = container.Resolve<ICallManager>();
            bool inCall = callManager.InCall;
            container.Release(callManager);
            
            if (inCall)
            {
                // When the exception handling service reports abnormal termination, the quit
                // prompt is skipped and the window closes.
                if (!_exceptionHandlingService.TerminatingAbnormally)
                {
                    if (MessageBox.Show(MainWindow, TextResolver.Get("QuitPrompt"), TextResolver.AppName,
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    {
                        // Cancelling keeps the window open and skips the releases below, so the
                        // view model and window stay usable.
                        e.Cancel = true;
                        return;
                    }
                }
            }
            
            // Release the main window and it's view model
            container.Release(MainWindow.DataContext);
            // Reached only when closing goes ahead. The view model is released before the window
            // that holds it.
            container.Release(MainWindow);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // This is null if startup never reached the mutex check. In a later copy the manager
            // holds no mutex, so its Shutdown does nothing.
            if (singleInstanceManager != null)
            {
                singleInstanceManager.Shutdown();
            }
            if (container != null)
            {
                // SaveSettings resolves the settings repository, so it must run before
                // container.Shutdown disposes the container.
                SaveSettings();
                container.Shutdown();
            }
            base.OnExit(e);
        }

        private void LoadSettings()
        {
            var settingsRepository = container.Resolve<ISettingsRepository>();
            try
            {
                settingsRepository.Load();
            }
            catch (SettingsException ex)
            {
                var message = new StringBuilder();
                message.Append(TextResolver.Get("ErrorLoadingSettings", settingsRepository.SettingsLocation));
                message.AppendLine();
                message.AppendLine();
                // Shows the message of the exception that SettingsException wraps.
                message.Append(ex.InnerException.Message);
                message.AppendLine();
                message.AppendLine();
                message.Append(TextResolver.Get("DefaultSettingsWillBeUsed"));

                MessageBox.Show(message.ToString(), TextResolver.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Runs after the catch, so it reads the defaults when loading failed.
            openToTrayIcon = settingsRepository.Settings.ClosingMinimizesInstead;
            container.Release(settingsRepository);
        }

        private void SaveSettings()
        {
            var settingsRepository = container.Resolve<ISettingsRepository>();

            // Stays null if Save throws, so a failed save leaves the registry unchanged.
            bool? startupOnLogin = null;
            try
            {
                settingsRepository.Save();
                startupOnLogin = settingsRepository.Settings.StartupOnLogin;
            }
            catch (SettingsException ex)
            {
                var message = new StringBuilder();
                message.Append(TextResolver.Get("ErrorSavingSettings", settingsRepository.SettingsLocation));
                message.AppendLine();
                message.AppendLine();
                message.Append(ex.InnerException.Message);

                MessageBox.Show(message.ToString(), TextResolver.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            container.Release(settingsRepository);

            if (startupOnLogin != null)
            {
                try
                {
                    // Update OS registry on exit
                    using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                    {
                        // The value is the quoted executable path plus "/autostart", matching the check
                        // in OnStartup. DeleteValue with false does not throw when the value is absent.
                        if (startupOnLogin.Value)
                            key.SetValue("PeltaNo", string.Format("\"{0}\" {1}", Environment.ProcessPath, "/autostart"));
                        else
                            key.DeleteValue("PeltaNo", false);
                    }
                }
                catch (Exception e)
                {

                    // A registry failure is only logged, so it never stops the exit.
                    logger.Warn(e, string.Format("Could not update registry on exit for StartupOnLogin={0}, ", startupOnLogin.Value));
                }
            }
        }

        /// <summary>
        /// Command-line args from Environment include the executable path first. For "app.exe
        /// /loglevel Debug" this returns "Debug". A missing parameter, or one given as the last
        /// argument, returns null. Matching is exact and case-sensitive.
        /// </summary>
        private static string GetCommandLineParameterValue(string parameter)
        {
            return Environment.GetCommandLineArgs()
                .SkipWhile(x => x != parameter)
                .Skip(1)
                .FirstOrDefault();
        }

        private static void ConfigureReleaseLogging()
        {
            var config = new LoggingConfiguration();
            LogLevel logLevel = null;

            // override log levels
            string logLevelName = GetCommandLineParameterValue("/loglevel");
            if (logLevelName != null)
            {
                try
                {
                    // An unknown level name throws ArgumentException, which is ignored, so the
                    // level stays at the Info default.
                    logLevel = LogLevel.FromString(logLevelName);
                }
                catch (ArgumentException) { }
            }

            // KeepFileOpen false opens and closes the file for each write. The layout uses local
            // time with millisecond precision and a double pipe after the timestamp.
            var target = new FileTarget
            {
                Layout = "${date:universalTime=False:format=yyyy-MM-dd HH\\:mm\\:ss.fff}||${level:uppercase=true}|${logger}|${message} ${exception:format=tostring}",
                KeepFileOpen = false,
                FileName = "${specialfolder:folder=ApplicationData}/Peltano/PelroNor/report/cscwin.log"
            };
            config.AddTarget(@"file", target);

            // "*" applies the rule to every logger at the chosen level and above.
            config.LoggingRules.Add(new LoggingRule(@"*", logLevel ?? LogLevel.Info, target));
            LogManager.Configuration = config;
        }

        internal void ActOnMessage(string message)
        {
            // Called on the pipe listener thread. RunAsync posts the work to the UI dispatcher,
            // because the window and call manager are used there.
            DispatcherHelper.RunAsync(() =>
            {
                try
                {
                    ((IShell)MainWindow).Activate();
                }
                catch (Exception e)
                {
                    logger.Error(e, "Couldn't activate Main Window from current thread");
                }

                if (message != cmdActivate)
                {
                    QueueReceivedDialString(message);
                }
            });
        }

        private void QueueReceivedDialString(string dialString)
        {
            var callManager = container.Resolve<ICallManager>();
            callManager.QueueCall(dialString, false);
            container.Release(callManager);

            var settingsRepository = container.Resolve<ISettingsRepository>();
            // Also stores the dial string as GuestDialString in the settings, which SaveSettings
            // writes out on exit.
            settingsRepository.Settings.GuestDialString = dialString;
            container.Release(settingsRepository);
            
            // Broadcasts the text "DialStringReceived" through MVVM Light's default messenger to
            // any recipients registered for strings.
            Messenger.Default.Send("DialStringReceived");
        }
    }
}
