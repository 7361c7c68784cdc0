/*
 * Sets up crash handling at startup: Initialize configures online error reporting with the current
 * log paths, rotates each current log to its "previous" name, and, only without an attached
 * debugger, hooks the dispatcher, app-domain and task-scheduler handlers plus a native crash
 * handler. HandleException logs and reports an exception, shows the innermost message with the log
 * path, and sets TerminatingAbnormally. The _fatalDispatcherError flag, shared by both fatal
 * handlers, lets only the first fatal exception reach the user. Initialize must finish before any
 * handler runs, because _errorReporting is only assigned there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

using PeltaNo.Sky.Presentation.Localization;

using NLog;

namespace PeltaNo.Sky.Services
{
	/// <summary>
	/// Handles unhandled exceptions and keeps the logs of the previous session.
	/// </summary>
	public class ExceptionHandlingService
	{
		private const string CurrentCoreLogFilename = "console.log";
		private const string PreviousCoreLogFilename = "previous.log";
		private const string CurrentManagedLogFilename = "cscwin.log";
		private const string PreviousManagedLogFilename = "cscwin previous.log";

		private static readonly Logger _logger = LogManager.GetLogger(typeof(App).Name);

		private bool _fatalDispatcherError;
		private OnlineErrorReportingService _errorReporting;

		/// <summary>
		/// Gets or sets a value indicating whether the application is terminating abnormally.
		/// </summary>
		public bool TerminatingAbnormally { get; set; }

		/// <summary>
		/// Sets up error reporting, saves the previous logs and hooks the unhandled exception handlers.
		/// </summary>
		public async Task Initialize()
		{
			await SetUpOnlineErrorReportingAsync();

			SavePreviousLogs();

			// With a debugger attached none of the handlers are hooked, so exceptions go to the
			// debugger instead.
			if (!Debugger.IsAttached)
			{
				Dispatcher.CurrentDispatcher.UnhandledException += OnDispatcherUnhandledException;
				AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
				TaskScheduler.UnobservedTaskException += OnTaskSchedulerUnobservedTaskException;

				try
				{
					DebugUtils.RegisterCrashHandler(Product.AppDataRootFolder);
				}
				catch (Exception exception)
				{
					// A crash-handler failure is only logged, so Initialize still completes and
					// the managed handlers stay attached.
					_logger.Error(exception, "DebugUtils.RegisterCrashHandler() failed with exception:");
				}
			}
		}

		/// <summary>
		/// Logs and reports the exception and tells the user that the application will exit.
		/// </summary>
		/// <param name="ex">The exception.</param>
		public void HandleException(Exception ex)
		{
			_logger.Error(ex, "Unhandled exception:");
			_errorReporting.HandleException(ex);

			// Built from a literal that gives the same path as
			// GetLogPath(CurrentManagedLogFilename).
			string logPath = Path.Combine(Product.AppDataRootFolder, "report\\cscwin.log");

			// Logging and reporting above got the full exception; only the message shown to the
			// user comes from the innermost one, e.g. a wrapper around an IOException shows the
			// IOException's message.
			while (ex.InnerException != null)
			{
				ex = ex.InnerException;
			}

			string message = ex.Message;

			StringBuilder text = new StringBuilder();
			text.Append(TextResolver.Get("UnexpectedException"));
			text.AppendLine();
			text.AppendLine();
			text.AppendLine(message);
			text.AppendLine();
			text.AppendLine(TextResolver.Get("ExceptionLogged"));
			text.AppendLine();
			text.AppendLine(logPath);
			text.AppendLine();
			text.AppendLine();
			text.Append(TextResolver.Get("AppWillExit"));

			MessageBox.Show(text.ToString(), TextResolver.AppName, MessageBoxButton.OK, MessageBoxImage.Error);

			// Set only after the user dismisses the message box, since MessageBox.Show blocks
			// until then.
			TerminatingAbnormally = true;
		}

		private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// Any fatal exception after the first, from either handler, is ignored without a
			// second message box.
			if (_fatalDispatcherError)
			{
				return;
			}

			_fatalDispatcherError = true;

			Exception exception = (Exception)e.ExceptionObject;
			HandleException(exception);

			// When the runtime is not already ending the process, shutdown is requested
			// explicitly.
			if (!e.IsTerminating)
			{
				Application.Current.Shutdown();
			}
		}

		private void OnTaskSchedulerUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
		{
		}

		private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			// Animation exceptions that wrap an InvalidOperationException are logged, reported
			// wrapped with their HResult, and marked handled so the app keeps running; this check
			// runs before the fatal flag, so they are reported even after a fatal error.
			if (e.Exception is AnimationException && e.Exception.InnerException is InvalidOperationException)
			{
				_logger.Error(e.Exception, "Unhandled animation exception:");

				int hResult = e.Exception.HResult;
				ApplicationException wrapped = new ApplicationException("Please ignore this Animation exception, HResult=" + hResult, e.Exception);
				_errorReporting.HandleException(wrapped);

				e.Handled = true;
				return;
			}

			if (_fatalDispatcherError)
			{
				return;
			}

			_fatalDispatcherError = true;

			// e.Handled stays false; after the user closes the message box the application is
			// asked to shut down.
			HandleException(e.Exception);
			Application.Current.Shutdown();
		}

		private async Task SetUpOnlineErrorReportingAsync()
		{
			// Reporting is given the full paths of both current logs, each under the app data
			// root's "report" folder.
			_errorReporting = new OnlineErrorReportingService(new[] { GetLogPath(CurrentCoreLogFilename), GetLogPath(CurrentManagedLogFilename) });
			await _errorReporting.ConfigureOnlineErrorReporting();
		}

		private static void SavePreviousLogs()
		{
			// Each current log replaces the previous one; if a current log does not exist, its
			// previous log is left as it was.
			MoveLog(CurrentCoreLogFilename, PreviousCoreLogFilename);
			MoveLog(CurrentManagedLogFilename, PreviousManagedLogFilename);
		}

		private static string GetLogPath(string name)
		{
			return Path.Combine(Product.AppDataRootFolder, "report", name);
		}

		private static void MoveLog(string currentName, string targetName)
		{
			string currentPath = GetLogPath(currentName);
			string targetPath = GetLogPath(targetName);

			try
			{
				// Any exception from the checks, delete or move is swallowed so startup goes on;
				// if the move fails after the delete, no previous log remains.
				if (File.Exists(currentPath))
				{
					if (File.Exists(targetPath))
					{
						File.Delete(targetPath);
					}

					File.Move(currentPath, targetPath);
				}
			}
			catch
			{
			}
		}
	}
}
