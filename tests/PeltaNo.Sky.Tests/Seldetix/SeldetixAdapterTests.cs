/*
 * Talks to the Seldetix engine through a SeldetixAdapter loaded from the test output folder. Each
 * test sends JSON commands with Send and reads the results and events that the adapter's callbacks
 * collect. The constructor subscribes both callbacks before Start, and Dispose releases the
 * adapter. Send reads the response right after ProcessCommand returns without waiting, so answers
 * and their events must be in place by then; only the statistics test waits on a callback of its
 * own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;
using PeltaNo.Seldetix;
using Xunit;

namespace PeltaNo.Sky.Tests.Seldetix
{
	/// <summary>
	/// Commands go in through the adapter; the events and responses come back through its
	/// callbacks, read from the engine's native strings.
	/// </summary>
	public class SeldetixAdapterTests : IDisposable
	{
		private readonly SeldetixAdapter adapter = new SeldetixAdapter(AppContext.BaseDirectory);
		private readonly List<KeyValuePair<string, JsonNode>> events = new List<KeyValuePair<string, JsonNode>>();
		private readonly Dictionary<string, JsonNode> responses = new Dictionary<string, JsonNode>();
		/// <summary>
		/// The random part gives each test instance its own account name.
		/// </summary>
		private readonly string user = "ann" + Guid.NewGuid().ToString("N") + "@example.com";

		public SeldetixAdapterTests()
		{
			// Only the details of each event and the result of each response are kept, and
			// responses keep just the latest one per command name.
			adapter.EventReceived += (name, data) => events.Add(new KeyValuePair<string, JsonNode>(name, JsonNode.Parse(data)["details"]));
			adapter.ResponseReceived += (name, data) => responses[name] = JsonNode.Parse(data)["result"];
			adapter.Start();
		}

		public void Dispose()
		{
			adapter.Dispose();
		}

		private JsonNode Send(string command, JsonObject parameters = null)
		{
			// Events are cleared before every command, so Event and CallStates see only what that
			// command raised.
			events.Clear();
			adapter.ProcessCommand(new JsonObject { ["command"] = command, ["params"] = parameters ?? new JsonObject() }.ToJsonString());
			return responses[command];
		}

		private JsonNode Event(string name)
		{
			return events.Last(e => e.Key == name).Value;
		}

		private List<string> CallStates()
		{
			return events.Where(e => e.Key == "callNotification").Select(e => (string)e.Value["type"]).ToList();
		}

		private void SignIn()
		{
			// The password is sent encrypted by the adapter. The settings command turns on instant
			// messages with encryption, which the chat test depends on.
			Send("performAuthentication", new JsonObject { ["username"] = user, ["encpasswd"] = adapter.Encrypt("secret"), ["authType"] = null });
			Send("setUserSettings", new JsonObject { ["userSettings"] = new JsonObject { ["enableInstantMsg"] = true, ["useInstantMsgEncryption"] = true } });
		}

		private string Dial(string dialString = "bob@example.com")
		{
			Send("makeCall", new JsonObject { ["lineNum"] = 0, ["calledDisplayString"] = "Bob", ["dialString"] = dialString });
			// The new call's conference id is read from the conferenceUpdated event that makeCall
			// raises.
			return (string)Event("conferenceUpdated")["conference"]["id"];
		}

		[Fact]
		public void SignInAnswersWithTheUsersPropertiesAndLogoutSignsOut()
		{
			events.Clear();
			adapter.ProcessCommand(new JsonObject { ["command"] = "performAuthentication", ["params"] = new JsonObject { ["username"] = user, ["encpasswd"] = adapter.Encrypt("secret") } }.ToJsonString());

			Assert.Equal("authenticationSuccessful", (string)Event("authenticationNotification")["notification"]);
			Assert.Equal("STATUS_REGISTERED", (string)Event("endpointNotification")["type"]);
			Assert.DoesNotContain("error", responses["performAuthentication"].ToJsonString());
			JsonNode settings = Send("getCoreSettings")["coreSettings"];
			// The core settings take the display name from the part of the user name before the at
			// sign, and the alias from the full user name.
			Assert.Equal(user.Split('@')[0], (string)settings["sip_displayName"]);
			Assert.Equal(user, (string)settings["sip_alias"]);
			Assert.NotNull(settings["clusterInboundPSTNCfg"]);

			events.Clear();
			adapter.Logout();
			// Logout brings the engine back to its licence start-up, and afterwards
			// getCoreSettings answers with returnValue false.
			Assert.Contains(events, e => e.Key == "startupLicenseNotification");
			Assert.False((bool)Send("getCoreSettings")["returnValue"]);

			// Disposed here and again by the fixture: the second must release nothing.
			adapter.Dispose();
		}

		[Fact]
		public void InboundChatMessageArrivesEncryptedForTheClient()
		{
			SignIn();
			events.Clear();
			// SeldetixCoreJSON injects a message from the engine's side. It reaches the client
			// addressed to self with its text encrypted, and Decrypt restores the text, non-ASCII
			// character included.
			SeldetixCoreJSON.InboundChatMessage(user, "contact:9", "hello ø");

			JsonNode message = Event("onInstantMsgReceived")["messages"][0];
			Assert.Equal("contact:9", (string)message["sourceUri"]);
			Assert.Equal("contact:self", (string)message["destinationUri"]);
			Assert.Equal("hello ø", adapter.Decrypt((string)message["message"]));
		}

		[Fact]
		public void RemotePresentationArrivesAsFramesOfTheRequestedSize()
		{
			SignIn();
			Dial();
			Send("requestVideoFormat", new JsonObject { ["stream"] = "presentation", ["width"] = 64, ["height"] = 48, ["fps"] = 15 });
			// Before the remote side starts presenting, the presentation source holds no frame
			// data.
			using (FrameData none = adapter.GetFrameData(FrameSource.RemotePresentation, FrameType.Argb))
			{
				Assert.False(none.HasData);
			}

			events.Clear();
			// Starting a remote presentation raises a single VIDEO_H239_RX call notification,
			// after which a YUV frame of the requested 64 by 48 size is available.
			SeldetixCoreJSON.RemotePresentation(user, true);
			Assert.Equal(new[] { "VIDEO_H239_RX" }, CallStates());
			using (FrameData frame = adapter.GetFrameData(FrameSource.RemotePresentation, FrameType.Yuv))
			{
				Assert.True(frame.Changed && frame.ValidSize && frame.HasData);
				Assert.Equal(64, frame.Width);
				Assert.Equal(48, frame.Height);
				// The i420 pointer must be non-zero, and the first byte it points to is checked as
				// well.
				Assert.InRange(frame.i420Data.ToInt64(), 1, int.MaxValue);
				Assert.Equal(16, Marshal.ReadByte(frame.i420Data));
			}
		}

		[Fact]
		public void LocalFrameIsReadAsBlankArgbAndChangesOnlyOnce()
		{
			// Capture starts without any sign-in, and the first read of the local frame is marked
			// Changed and is 32 pixels wide.
			Send("StartCapturerVideo");
			using (FrameData frame = adapter.GetFrameData(FrameSource.LocalPeople, FrameType.Argb))
			{
				Assert.True(frame.Changed && frame.HasData && frame.ValidSize);
				Assert.Equal(32, frame.Width);
				// ARGB uses four bytes per pixel, and only the last pixel is compared.
				byte[] pixels = new byte[frame.Width * frame.Height * 4];
				Marshal.Copy(frame.ArgbData, pixels, 0, pixels.Length);
				Assert.Equal(new byte[] { 0, 0, 0, 255 }, pixels.Skip(pixels.Length - 4));
			}
			using (FrameData again = adapter.GetFrameData(FrameSource.LocalPeople, FrameType.Argb))
			{
				// A second read of the same frame is not marked Changed but still carries data.
				Assert.False(again.Changed);
				Assert.True(again.HasData);
			}
		}

		[Fact]
		public void CallStatisticsArriveDuringAVideoCall()
		{
			var received = new ManualResetEventSlim();
			CallStatistics statistics = null;
			// The handler stores the statistics and sets the event, so the test waits until a
			// report arrives instead of sleeping for a fixed time.
			adapter.CallStatsReceived += s => { statistics = s; received.Set(); };
			SignIn();
			Send("requestVideoFormat", new JsonObject { ["stream"] = "people", ["width"] = 320, ["height"] = 180, ["fps"] = 30 });
			Dial();

			// The test waits at most 30 seconds. The received video then matches the requested 320
			// by 180, and the audio transmit codec is empty.
			Assert.True(received.Wait(30000));
			Assert.Equal(320, statistics.videoRX.videoWidth);
			Assert.Equal(180, statistics.videoRX.videoHeight);
			Assert.Equal("", statistics.audioTX.codec);
		}
	}
}
