/*
 * Feeds engine events into a layer with no session and checks the domain events and payloads that
 * the call and chat views read. The Conference constant leaves its outer object open, so each use
 * appends the closing brace. The Event helper wraps the details in the event-and-details envelope
 * that the chat handler parses.
 */
using PeltaNo.Sky.Data.Seldetix;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Domain.ValueTypes;
using Xunit;

namespace PeltaNo.Sky.Tests.Data
{
	/// <summary>
	/// The event names and payloads that the view models' handlers read, published by the data
	/// layer from the engine events it is handed (the other events are asserted in each job's test).
	/// </summary>
	public class EventsTests
	{
		/// <summary>
		/// Lacks the outer closing brace; callers append it, as in Conference + "}".
		/// </summary>
		private const string Conference = "{\"conference\":{\"id\":\"c1\",\"isActive\":true,\"participants\":[" +
			"{\"id\":\"c1p0\",\"dialstring\":\"contact:self\",\"status\":\"CONNECTED\",\"isSelf\":true}," +
			"{\"id\":\"c1p1\",\"displayName\":\"Carl\",\"dialstring\":\"contact:7\",\"status\":\"CONNECTED\",\"isSelf\":false}]}";

		[Fact]
		public void ACallPublishesTheConferenceAndMediaTheCallViewsRead()
		{
			using (var layer = new DataLayer())
			{
				// Remote ringing and conference creation are fed in turn, and both are expected to
				// be published along with the new current conference.
				layer.Feed("callNotification", "{\"type\":\"STATE_REMOTE_RINGING\"}");
				layer.Feed("conferenceCreated", Conference + "}");
				Assert.True(layer.Events.Has(DomainEventType.RemoteRinging) && layer.Events.Has(DomainEventType.ConferenceEntered));
				Assert.Equal("c1", ((Conference)layer.Events.Last(DomainEventType.CurrentConferenceChanged)).ConferenceId);

				layer.Feed("callNotification", "{\"type\":\"VIDEO_RX\"}");
				Assert.Equal(true, layer.Events.Last(DomainEventType.ReceivingRemoteVideo));
				layer.Feed("cameraPrivacyModeNotification", "{\"privacyMode\":true}");
				Assert.Equal(true, layer.Events.Last(DomainEventType.VideoMuted));
				layer.Feed("callNotification", "{\"type\":\"BAD_NETWORK_DETECTED\"}");
				Assert.True(layer.Events.Has(DomainEventType.NetworkQualityPoor));

				// Destroying the conference publishes a null current conference, and
				// STATE_TERMINATED then publishes Terminated.
				layer.Feed("conferenceDestroyed", Conference + "}");
				layer.Feed("callNotification", "{\"type\":\"STATE_TERMINATED\"}");
				Assert.Null(layer.Events.Last(DomainEventType.CurrentConferenceChanged));
				Assert.True(layer.Events.Has(DomainEventType.Terminated));
			}
		}

		[Fact]
		public void AMessageEchoedFromElsewhereReachesTheChatListAsSent()
		{
			using (var layer = new DataLayer())
			{
				// A message the user sent from elsewhere comes back from "contact:self".
				layer.Chat.ProcessOnInstantMessageReceived(Event("onInstantMsgReceived", "{\"messages\":[" +
					"{\"message\":\"note\",\"timestamp\":1,\"sourceUri\":\"contact:self\",\"destinationUri\":\"contact:self\"}]}"));
				// The echo is published as a sent message addressed to the repository's Self
				// entry, not as a received one.
				var sent = (OutboundChatMessage)layer.Events.Last(DomainEventType.ChatMessageSent);
				Assert.Equal("note", sent.Text);
				Assert.Same(layer.Repository.Self, sent.Recipient);
			}
		}

		private static SeldetixEventArgs Event(string name, string details)
		{
			// Builds the raw JSON that the chat handler reads: the event name plus the details
			// object.
			return new SeldetixEventArgs(name, "{\"event\":\"" + name + "\",\"details\":" + details + "}");
		}
	}
}
