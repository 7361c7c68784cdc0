/*
 * Starts the client as a single instance. A later launch passes its command-line dial string, or
 * an activate command, to the running copy through ApplicationMessenger and exits. The first copy
 * instead loads product data, rotates and configures logging, registers a crash dump handler,
 * builds the container, shows the shell and starts listening for such messages. Dial strings from
 * either source go through QueueReceivedDialString. On exit it releases the mutex, saves settings
 * and updates the Run key.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using PeltaNo.Sky.Data;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;
using PeltaNo.Sky.Presentation.Localization;
using PeltaNo.Sky.Presentation.Messaging;
using PeltaNo.Sky.Presentation.Services;
using PeltaNo.Sky.Presentation.Utility;
using PeltaNo.Sky.Presentation.ViewModels;
using PeltaNo.Sky.Presentation.Views;
using Microsoft.Win32;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using WPFLocalizeExtension.Engine;

namespace PeltaNo.Sky
{
	public partial class App : Application
	{
		/// <summary>
		/// Sent to a running copy when a launch carries no dial string; ActOnMessage then only
		/// brings the window forward.
		/// </summary>
		const string cmdActivate = "cmd:Activate";

		static readonly Logger logger;
		Container container;
		SingleInstanceManager singleInstanceManager;
		readonly ApplicationMessenger applicationMessenger;
		/// <summary>
		/// Set once an unhandled exception has been reported, so ShellClosing closes without asking
		/// about an active call.
		/// </summary>
		bool terminatingAbnormally;
		bool autoStarted;
		bool openToTrayIcon;
		/// <summary>
		/// Guards AppDispatcherUnhandledException so only the first dispatcher exception shows a
		/// message and calls Shutdown.
		/// </summary>
		bool fatalDispatcherError;

		static App()
		{
			logger = LogManager.GetLogger(typeof(App).Name);
			// Captures the dispatcher of the thread running this static constructor, which
			// ActOnMessage later uses to move pipe messages onto the UI thread.
			DispatcherHelper.Initialize();
		}

		public App()
		{
			// With a debugger attached the handlers stay off, so exceptions break into the
			// debugger instead of showing the exit message.
			if (!Debugger.IsAttached)
			{
				DispatcherUnhandledException += AppDispatcherUnhandledException;
				AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
			}

			applicationMessenger = new ApplicationMessenger(this);
			ShutdownMode = ShutdownMode.OnMainWindowClose;
		}

		protected override void OnStartup(StartupEventArgs e)
		{
			// Process command line parameters

			string cmdParams = null;

			// The Run key entry written by SaveSettings passes exactly this one argument.
			if (e.Args.Length == 1 && e.Args[0] == "/autostart")
			{
				autoStarted = true;
			}
			else
			{
				// A single argument is taken as the dial string; otherwise the value following
				// /dial is used, or null when absent.
				var lastParam = e.Args.Length == 1 ? e.Args[0] : GetCommandLineParameterValue("/dial");

				if (lastParam != null)
				{
					var s = lastParam.Split(new[] { "//" }, StringSplitOptions.RemoveEmptyEntries);

					if (s.Length == 2)
					{
						var protocol = s[0].ToLower();
						if (protocol == "sip:" || protocol == "peltano:" || protocol == "pelderia:")
						{
							cmdParams = s[1];
						}
					}

					if (cmdParams == null)
					{
						cmdParams = lastParam; // Assume no protocol prefix
					}

					// Continuing the example, "room42/" becomes "room42"; the ";guest=" marker is
					// removed wherever it appears.
					cmdParams = cmdParams.TrimEnd('/');
					cmdParams = cmdParams.Replace(";guest=", string.Empty);
				}
			}

			// Single instance check

			singleInstanceManager = new SingleInstanceManager(this);
			// A second launch forwards its message to the copy holding the mutex and exits before
			// reading product data or moving logs, so the running copy's log files stay in place.
			if (!singleInstanceManager.CreateMutex())
			{
				string message = cmdParams ?? cmdActivate;
				applicationMessenger.Send(message);
				Shutdown();
				return;
			}

			// Product

			try
			{
				// Every later step that builds a path from Product.AppDataRootFolder depends on
				// this succeeding.
				Product.Initialize();
			}
			catch (Exception ex)
			{
				MessageBox.Show
					(
						TextResolver.Get("VerifySeldetixSettingsError", ex.Message),
						TextResolver.AppName,
						MessageBoxButton.OK,
						MessageBoxImage.Hand
					);
				Shutdown();
				return;
			}

			// Logging

			MoveLog("console.log", "previous.log"); // Keep previous log as a backup
			MoveLog("cscwin.log", "cscwin previous.log"); // Keep previous log as a backup

			// Runs only after the rotation above, so the new file target starts on a fresh
			// cscwin.log.
			ConfigureReleaseLogging();

			logger.Info(string.Format("{0} version: {1}", TextResolver.AppName, AssemblyMetadata.Version));
			logger.Info(string.Format("Log started on: {0} (all times are local)",
				DateTime.Now.ToString(new CultureInfo("en-US"))));

			var culture = CultureInfo.CurrentUICulture;
			LocalizeDictionary.Instance.Culture = culture;
			logger.Info("Current culture is {0} \"{1}\"", culture.Name, culture.EnglishName);

			// Configure crash debugging tools

			if (!Debugger.IsAttached)
			{
				// A failure to register the dump handler is logged and startup continues without
				// crash dumps.
				try
				{
					DebugUtils.RegisterCrashHandler(Product.AppDataRootFolder);
				}
				catch (Exception ex)
				{
					logger.Error("DebugUtils.RegisterCrashHandler() failed with exception:", ex);
					// Can't log to the user, intentionally
				}
			}

			// Bootstrap and run

			container = new Container();
			container.Bootstrap();
			// On a load error LoadSettings shows a message and startup continues with default
			// settings.
			LoadSettings();

			MainWindow = container.Resolve<Shell>();

			var viewModel = container.Resolve<ShellViewModel>();
			MainWindow.DataContext = viewModel;
			MainWindow.InputBindings.AddRange(viewModel.InputBindings);

			MainWindow.Closing += ShellClosing;

			var cloudService = container.Resolve<CloudService>();
			cloudService.Start();
			// The cloud service is resolved only to start it; the reference is handed back to the
			// container right after Start.
			container.Release(cloudService);

			MainWindow.Show();

			if (cmdParams != null)
			{
				QueueReceivedDialString(cmdParams);
			}

			// Listening starts last, so messages from later launches reach ActOnMessage only once
			// MainWindow and the container exist.
			applicationMessenger.StartListening();
		}

		void AppDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			if (!fatalDispatcherError)
			{
				fatalDispatcherError = true;
				HandleException(e.Exception);
				Shutdown();
			}

			// Marking every dispatcher exception handled keeps WPF from ending the process
			// abruptly, so Shutdown runs OnExit normally.
			e.Handled = true;
		}

		void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			var ex = (Exception)e.ExceptionObject;
			HandleException(ex);

			// When IsTerminating is true the runtime ends the process regardless, so Shutdown is
			// only requested otherwise.
			if (!e.IsTerminating)
			{
				Shutdown();
			}
		}

		void HandleException(Exception ex)
		{
			logger.Error("Unhandled exception:", ex);

			// Find most derived exception to present to the user

			var reportPath = Path.Combine(Product.AppDataRootFolder, "report\\cscwin.log");
			while (ex.InnerException != null)
			{
				ex = ex.InnerException;
			}

			var errorMessage = ex.Message;
			var message = new StringBuilder();
			message.Append(TextResolver.Get("UnexpectedException"));
			message.AppendLine();
			message.AppendLine();
			message.Append(errorMessage);
			message.AppendLine();
			message.AppendLine();

			if (reportPath != null)
			{
				message.AppendLine(TextResolver.Get("ExceptionLogged"));
				message.AppendLine();
				message.AppendLine(reportPath);
				message.AppendLine();
				message.AppendLine();
			}

			message.Append(TextResolver.Get("AppWillExit"));

			MessageBox.Show(message.ToString(),	TextResolver.AppName, MessageBoxButton.OK, MessageBoxImage.Hand);
			// Read by ShellClosing so the window closes without the in-call prompt.
			terminatingAbnormally = true;
		}

		void ShellClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			var callManager = container.Resolve<ICallManager>();
			var inCall = callManager.InCall;
			container.Release(callManager);

			// Leaving during an active call needs confirmation; answering No cancels the close and
			// keeps the app running.
			if (inCall && !terminatingAbnormally)
			{
				var promptText = TextResolver.Get("QuitPrompt");
				var result = MessageBox.Show(MainWindow, promptText, TextResolver.AppName,
					MessageBoxButton.YesNo, MessageBoxImage.Question);

				if (result == MessageBoxResult.No)
				{
					e.Cancel = true;
					return;
				}
			}

			container.Release(MainWindow.DataContext);
			container.Release(MainWindow);
		}

		protected override void OnExit(ExitEventArgs e)
		{
			if (singleInstanceManager != null) // null if already downloaded a version and restarted
			{
				singleInstanceManager.Shutdown();
			}

			// container is null when OnStartup returned early, as a second instance or after a
			// whitelabel error, so nothing is saved then.
			if (container != null)
			{
				SaveSettings();
				container.Shutdown();
			}

			base.OnExit(e);
		}

		void LoadSettings()
		{
			var repo = container.Resolve<ISettingsRepository>();

			try
			{
				// After a SettingsException startup continues and repo.Settings is still read
				// below.
				repo.Load();
			}
			catch (SettingsException ex)
			{
				var message = new StringBuilder();
				message.Append(TextResolver.Get("ErrorLoadingSettings", repo.SettingsLocation));
				message.AppendLine();
				message.AppendLine();
				message.Append(ex.InnerException.Message);
				message.AppendLine();
				message.AppendLine();
				message.Append(TextResolver.Get("DefaultSettingsWillBeUsed"));

				MessageBox.Show(message.ToString(), TextResolver.AppName, MessageBoxButton.OK, MessageBoxImage.Hand);
			}

			openToTrayIcon = repo.Settings.ClosingMinimizesInstead;
			container.Release(repo);
		}

		void SaveSettings()
		{
			var repo = container.Resolve<ISettingsRepository>();

			bool? startupOnLogin = null;
			try
			{
				repo.Save();
				// startupOnLogin stays null when saving fails, so the Run key is only touched
				// after a successful save.
				startupOnLogin = repo.Settings.StartupOnLogin;
			}
			catch (SettingsException ex)
			{
				var message = new StringBuilder();
				message.Append(TextResolver.Get("ErrorSavingSettings", repo.SettingsLocation));
				message.AppendLine();
				message.AppendLine();
				message.Append(ex.InnerException.Message);

				MessageBox.Show(message.ToString(), TextResolver.AppName, MessageBoxButton.OK, MessageBoxImage.Hand);
			}

			container.Release(repo);

			// Registry update cannot fail the settings save (i.e. if it fails, settings are still saved)

			if (startupOnLogin.HasValue)
			{
				try
				{
					using (var runKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
					{
						if (startupOnLogin.Value)
						{
							// The value runs this executable with /autostart, the single argument
							// OnStartup checks for.
							runKey.SetValue("PeltaNo", string.Format("\"{0}\" {1}", Assembly.GetExecutingAssembly().Location, "/autostart"));
						}
						else
						{
							runKey.DeleteValue("PeltaNo", false);
						}
					}
				}
				catch (Exception ex)
				{
					logger.Warn(string.Format("Could not update registry on exit for StartupOnLogin={0}, ", startupOnLogin.Value), ex);
				}
			}
		}

		/// <summary>
		/// Keeps one earlier copy of a log in the report folder; an existing target is deleted
		/// first because File.Move fails when the destination exists.
		/// </summary>
		static void MoveLog(string currentName, string targetName)
		{
			var path = Path.Combine(Product.AppDataRootFolder, "report");
			var logCur = Path.Combine(path, currentName);
			var logPrev = Path.Combine(path, targetName);

			try
			{
				if (File.Exists(logCur))
				{
					if (File.Exists(logPrev))
					{
						File.Delete(logPrev);
					}
					File.Move(logCur, logPrev);
				}
			}
			catch
			{
				// Intentionally ignore all errors
			}
		}

		static string GetCommandLineParameterValue(string parameter)
		{
			// Returns the argument after the first exact match: ["app.exe", "/loglevel", "Debug"]
			// gives "Debug"; a missing flag or one in last position gives null.
			return Environment.GetCommandLineArgs()
				.SkipWhile(x => x != parameter)
				.Skip(1)
				.FirstOrDefault();
		}

		static void ConfigureReleaseLogging()
		{
			var loggingConfig = new LoggingConfiguration();

			var overrideLevel = (LogLevel)null;
			var overrideLevelParam = GetCommandLineParameterValue("/loglevel");
			if (overrideLevelParam != null)
			{
				try
				{
					// An unrecognised level name throws ArgumentException and leaves overrideLevel
					// null, so the rule falls back to Info.
					overrideLevel = LogLevel.FromString(overrideLevelParam);
				}
				catch (ArgumentException)
				{
					// Swallow it
				}
			}

			var fileTarget = new FileTarget();
			fileTarget.Layout = "${date:universalTime=False:format=yyyy-MM-dd HH\\:mm\\:ss.fff}||${level:uppercase=true}|${logger}|${message} ${exception:format=tostring}";
			// Doubled braces survive string.Format as single ones, leaving ${specialfolder} for
			// NLog to expand.
			fileTarget.FileName = string.Format("${{specialfolder:folder=ApplicationData}}/Peltano/{0}/report/cscwin.log", Product.ProductName);
			loggingConfig.AddTarget("file", fileTarget);
			loggingConfig.LoggingRules.Add(new LoggingRule("*", overrideLevel ?? LogLevel.Info, fileTarget));

			LogManager.Configuration = loggingConfig;
		}

		internal void ActOnMessage(string message)
		{
			// Called on the pipe listener thread; RunAsync queues the work onto the UI dispatcher
			// where MainWindow may be touched.
			DispatcherHelper.RunAsync(() =>
			{
				try
				{
					var shell = (IShell)MainWindow;
					shell.Activate();
				}
				catch (Exception ex)
				{
					logger.Error("Couldn't activate Main Window from current thread", ex);
				}

				// The dial string is queued even if activation failed.
				if (message != cmdActivate)
				{
					QueueReceivedDialString(message);
				}
			});
		}

		void QueueReceivedDialString(string dialString)
		{
			var callManager = container.Resolve<ICallManager>();
			callManager.QueueCall(dialString);
			container.Release(callManager);

			var settingsRepo = container.Resolve<ISettingsRepository>();
			// Storing the string as GuestDialString lets it be saved with the other settings on
			// exit.
			settingsRepo.Settings.GuestDialString = dialString;
			container.Release(settingsRepo);

			Messenger.Default.Send(Notifications.DialStringReceived);
		}
	}
}
