/*
 * Checks that an inbound chat message takes its type from whatever recipient is currently set: P2P
 * for a contact and VMR for a meeting.
 */
using System;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Domain.ValueTypes;
using Xunit;

namespace PeltaNo.Sky.Tests.Domain
{
	public class ChatMessageTests
	{
		[Fact]
		public void InboundMessageToAMeetingRoomIsARoomMessageWithTheCoresTime()
		{
			var message = new InboundChatMessage(1, "hi", "contact:c1", 86400000L);
			message.Recipient = new Contact("c2", "Bob", "bob@sky");
			Assert.Equal(ChatMessageType.P2P, message.ChatMessageType);

			message.Recipient = new Meeting("m1");
			Assert.Equal(ChatMessageType.VMR, message.ChatMessageType);
			// 86400000 milliseconds is exactly one day after the Unix epoch, so the timestamp
			// converted back to UTC is 1970-01-02.
			Assert.Equal(new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc), message.TimeStamp.ToUniversalTime());
		}
	}
}
