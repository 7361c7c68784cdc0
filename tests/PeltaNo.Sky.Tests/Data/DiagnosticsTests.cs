/*
 * Exercises the diagnostics, update and device services, mostly on a layer with no session.
 * Diagnostic commands are judged by the engine's processDebugString result. The problem report is
 * judged by parsing the JSON file it writes. Service disposal is judged by comparing the raw
 * statistics event on layer.Cloud with the published domain event.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using PeltaNo.Sky.Domain.ValueTypes;
using Xunit;

namespace PeltaNo.Sky.Tests.Data
{
	public class DiagnosticsTests
	{
		[Fact]
		public void DiagnosticCommandsGoToTheEngineAsDebugStrings()
		{
			using (var layer = new DataLayer())
			{
				// IncreaseIDR is sent to the engine as a debug string, and the engine accepts it.
				layer.Diagnostics.SendDiagnosticCommand(DiagnosticCommand.IncreaseIDR);
				Assert.True((bool)layer.Result("processDebugString")["returnValue"]);

				// RequestIntraFrame is rejected with ArgumentException.
				Assert.Throws<ArgumentException>(() => layer.Diagnostics.SendDiagnosticCommand(DiagnosticCommand.RequestIntraFrame));
			}
		}

		[Fact]
		public void EveryCommandTheConsoleOffersReachesTheEngine()
		{
			// Climbs parent folders from the test output folder until one holds the presentation
			// project, so that the console view's XAML can be read.
			string root = AppContext.BaseDirectory;
			while (!Directory.Exists(Path.Combine(root, "src", "PeltaNo.Sky.Presentation")))
			{
				root = Path.GetDirectoryName(root);
			}
			string view = File.ReadAllText(Path.Combine(root, "src", "PeltaNo.Sky.Presentation", "Views", "DiagnosticConsoleView.xaml"));
			// Collects every DiagnosticCommand reference in the console view. Each name must parse
			// as an enum member and be sent without throwing, so any command the console offers
			// but the service rejects fails this test.
			MatchCollection offered = Regex.Matches(view, @"DiagnosticCommand\.(\w+)");
			Assert.NotEmpty(offered);

			using (var layer = new DataLayer())
			{
				foreach (Match command in offered)
				{
					layer.Diagnostics.SendDiagnosticCommand(Enum.Parse<DiagnosticCommand>(command.Groups[1].Value));
				}
			}
		}

		[Fact]
		public void ADisposedServiceNoLongerPassesOnCallStatistics()
		{
			using (var layer = new DataLayer().SignIn("dirk@example.com"))
			{
				// The diagnostics service is disposed first. The raw CallStatsReceived handler
				// proves statistics still arrive, so the missing domain event comes from the
				// disposal and not from a slow engine.
				layer.Diagnostics.Dispose();
				bool arrived = false;
				layer.Cloud.CallStatsReceived += (sender, stats) => arrived = true;
				layer.Call("Dana", "dana@example.com");
				DataLayer.WaitFor(() => arrived, "call statistics");
				Assert.False(layer.Events.Has(DomainEventType.CurrentCallStatisticsChanged));
			}
		}

		[Fact]
		public void AProblemReportIsWrittenWithItsIssue()
		{
			using (var layer = new DataLayer())
			{
				string report = Path.Combine(layer.Folder, "report.json");

				// VideoRx is written into the report's issueContext as reason NO_VIDEO_RX,
				// together with the given description.
				layer.Diagnostics.StartCoroner(report, DiagnosticIssueType.VideoRx, "no picture");

				Assert.True(layer.Events.Has(DomainEventType.CoronerStarted));
				Assert.True(layer.Events.Has(DomainEventType.CoronerSucceeded));
				JToken issue = JObject.Parse(File.ReadAllText(report))["issueContext"];
				Assert.Equal("NO_VIDEO_RX", (string)issue["reason"]);
				Assert.Equal("no picture", (string)issue["description"]);
			}
		}

		[Fact]
		public void AProblemReportThatCannotBeWrittenIsReported()
		{
			using (var layer = new DataLayer())
			{
				// The target folder does not exist, so writing fails and CoronerFailed is
				// published instead of CoronerSucceeded.
				layer.Diagnostics.StartCoroner(Path.Combine(layer.Folder, "missing", "report.json"), DiagnosticIssueType.Other, null);

				Assert.True(layer.Events.Has(DomainEventType.CoronerFailed));
				Assert.False(layer.Events.Has(DomainEventType.CoronerSucceeded));
			}
		}

		[Fact]
		public void TheUpdateCheckFindsNoNewerVersionAndADownloadReportsItsFailure()
		{
			using (var layer = new DataLayer())
			{
				// No version newer than 1.0 is found.
				Assert.False(layer.Update.IsNewerVersionAvailable(new Version(1, 0)));

				// The download is expected to fail and to report that failure as an event.
				layer.Update.StartDownload();

				Assert.True(layer.Events.Has(DomainEventType.SoftwareUpdateDownloadFailed));
			}
		}

		[Fact]
		public void TheCameraChoiceIsSavedAndAnnounced()
		{
			using (var layer = new DataLayer())
			{
				// Before any device is chosen, the capture format reads "(Unknown)".
				Assert.Equal("(Unknown)", layer.Devices.VideoCaptureDeviceFormat);

				// Choosing the automatic device stores an empty device id in the settings and
				// announces a VideoCapture device change.
				layer.Devices.SetVideoCaptureDevice(layer.Devices.AutoDeviceId);

				Assert.Equal(string.Empty, layer.SettingsRepository.Settings.VideoCaptureDeviceId);
				Assert.Equal(DeviceType.VideoCapture, layer.Events.Last(DomainEventType.DeviceChanged));
			}
		}
	}
}
