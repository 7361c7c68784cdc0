/*
 * Sets up HockeyApp crash reporting and attaches notes to each report. The notes hold the .NET
 * version, the working-set size, the video drivers and the text of the log files given to the
 * constructor. Each log file over 16 KB is cut down to its last 16 KB, starting after the first
 * line break. An error while reading drivers or a log becomes a line in the notes, so building a
 * report does not fail on it.
 */
namespace PeltaNo.Sky.Services
{
    using HockeyApp;
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Threading.Tasks;
    using PeltaNo.Sky.Presentation.Services;
    using System.IO;

    public class OnlineErrorReportingService 
    {
        private const int MegaByte = 1048576;
        private const int KiloByte = 1024;
        /// <summary>
        /// 16 * 1024 = 16384 bytes. This is both the size limit and the size of the tail kept from
        /// a larger log.
        /// </summary>
        private const int MaximumLogSize = 16 * KiloByte;

        private readonly List<string> _filenames = new List<string>();

        public OnlineErrorReportingService()
        {

        }

        public OnlineErrorReportingService(params string[] fileNames)
        {
            _filenames.AddRange(fileNames);
        }

        public async Task ConfigureOnlineErrorReporting()
        {
            // The description loader runs for each reported exception, so the notes are built when
            // the report is made, not when reporting is configured.
            HockeyClient.Current.ConfigureClient("YOUR_HOCKEYAPP_APP_ID").SetExceptionDescriptionLoader((Exception e) =>
            {
                return AddNotesToOnlineErrorReporting(e);
            });

            await HockeyClient.Current.SendCrashesAsync(true);
        }

        public void HandleException(Exception e)
        {
            HockeyClient.Current.HandleException(e);
        }

        private string AddNotesToOnlineErrorReporting(Exception e)
        {
            var sb = new StringBuilder();
            sb.AppendLine($".NET Version: {Environment.Version}");
            // Integer division rounds down, so a working set of 157,286,400 bytes shows as 150MB.
            sb.AppendLine($"Allocated Memory: {Environment.WorkingSet / MegaByte}MB");

            var systemService = new SystemService();
            try
            {
                foreach (var videoController in systemService.GetVideoControllers())
                {
                    sb.AppendLine($"Video Driver: {videoController.Description} v{videoController.Version} {videoController.DriverDate:yyyy-MM-dd}");
                }
            }
            catch (Exception queryException)
            {
                sb.AppendLine($"Error trying to query video drivers: {queryException.Message}");
            }

            AddLogs(sb);

            return sb.ToString();
        }

        private void AddLogs(StringBuilder sb)
        {
            if (_filenames.Count == 0)
            {
                return;
            }

            foreach (var filename in _filenames)
            {
                sb.AppendLine();
                sb.AppendLine(filename);
                // Underlines the file name with dashes of the same length, so each log is set
                // apart in the notes.
                sb.AppendLine(new String('-', filename.Length));

                try
                {
                    long length = new FileInfo(filename).Length;
                    // A file of exactly 16384 bytes is still read whole.
                    if (length <= MaximumLogSize)
                    {
                        ReadWholeLog(sb, filename);
                    }
                    else
                    {
                        ReadEndOfLog(sb, filename, length);
                    }
                }
                catch (Exception e)
                {
                    // The error goes into the notes, and the loop moves on to the next file.
                    sb.AppendLine($"Error trying to read log file: {e.Message}");
                }
            }
        }

        private static void ReadEndOfLog(StringBuilder sb, string filename, long length)
        {
            sb.AppendLine(@"... File Truncated ...");
            // FileShare.ReadWrite lets the file be read while the logger may still have it open
            // for writing.
            using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs))
            {
                sr.DiscardBufferedData();
                // For a 20,000-byte file this seeks to byte 3616, so at most the last 16384 bytes
                // are read.
                sr.BaseStream.Seek(length - MaximumLogSize, SeekOrigin.Begin);
                // Skips the rest of the line cut by the seek, so the notes begin on a whole line.
                sr.ReadLine();
                sb.AppendLine(sr.ReadToEnd());
            }
        }

        private static void ReadWholeLog(StringBuilder sb, string filename)
        {
            using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs))
            {
                sb.AppendLine(sr.ReadToEnd());
            }
        }
    }
}
