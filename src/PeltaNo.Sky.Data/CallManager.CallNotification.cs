/*
 * Turns one call notification from the Seldetix layer into call-state changes and domain events.
 * The type is read from the parsed JSON, or cut straight out of the raw text if parsing fails, and
 * one switch then handles each known type. The cases share fields that span a call.
 * STATE_CONNECTED sets the start time and media channels that later cases read. STATE_DISCONNECTED
 * decides _shouldLogoutIfGuest, and STATE_TERMINATED acts on it. The video cases and the
 * fake-video timer both write TransmittingVideo, with the timer handled under its own lock.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using PeltaNo.Sky.Data.Seldetix;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;
using Newtonsoft.Json;
using Timer = System.Threading.Timer;

namespace PeltaNo.Sky.Data
{
    public partial class CallManager : ICallManager, IDisposable
    {
		void HandleCallNotification(SeldetixEventArgs e) {
			_logger.Trace("HandleCallNotification");
			string type = null;
			// Stays null when parsing fails; every later json access is guarded by a null check or
			// a try block.
			dynamic json = null;
			// We first try to parse it with json
			try
			{
				json = JsonConvert.DeserializeObject<object>(e.Data);
				type = json["details"]["type"].Value;
				_logger.Trace("Call notification parsed");
			}
			catch (Exception)
			{
				_logger.Warn("Failed to parse call notification Json, trying fallback method");
				//Then we fall back to manual extraction of the type
				int start = e.Data.IndexOf("type", StringComparison.Ordinal) + ("type\":\"").Length;
				// The substring length is computed from this end index below; a missing closing
				// quote makes it -1 and Substring throws.
				int end = e.Data.IndexOf("\"", start, StringComparison.Ordinal);
				type = e.Data.Substring(start, end - start);
			}

			// A null type matches no case and ends up in the default branch.
			switch (type) {

				case "STATE_INCOMING":
					_domainEventManager.Publish(DomainEventType.LineRinging);
					break;

				case "STATE_LOCAL_RINGING":
					_domainEventManager.Publish(DomainEventType.LocalRinging);
					break;

				case "STATE_CONNECTED":
					_logger.Trace("STATE_CONNECTED");

					// We fake video tx for 2842 so that it doesn't NOT_PERMITTED.
					// But cancel the faking if the actual tx is turned on at any point.
					if (Monitor.TryEnter(_fakeTransmittingVideoTimerLock, 1500)) {
						try {
							StopFakeTransmittingVideoTimer();
							TransmittingVideo = true;
							_domainEventManager.Publish(DomainEventType.LineChanged);
							_fakeTransmittingVideoTimer = new Timer(
								FakeTransmittingVideoTimerTick,
								null,
								1000,
								Timeout.Infinite);
						} finally {
							Monitor.Exit(_fakeTransmittingVideoTimerLock);
						}
					}

					_lastCallStartTime = DateTime.Now;
					_inCall = true;
					// Cleared first, so values from an earlier call don't survive when this
					// notification has no mediaChannels.
					_mediaChannelVideo = null;
					_mediaChannelH239 = null;

					// Fetch media channels from Json
					try {
						if (json != null && json["details"]["mediaChannels"] != null) {
							_mediaChannelVideo = json["details"]["mediaChannels"]["Video"];
							_mediaChannelH239 = json["details"]["mediaChannels"]["H239"];
						}
					} catch (Exception) {
						_logger.Warn("Media channels not found");
					}

					_domainEventManager.Publish(DomainEventType.Connected);
					_dialingCall = false;
					break;

				case "STATE_DIALTONE":
					_domainEventManager.Publish(DomainEventType.Dialtone);
					break;

				case "STATE_REMOTE_RINGING":
					_domainEventManager.Publish(DomainEventType.RemoteRinging);
					break;

				case "STATE_DISCONNECTED":
					// Measured from the start time recorded by the most recent STATE_CONNECTED.
					_lastCallDuration = DateTime.Now - _lastCallStartTime;

					var lineDisconnectedData = new LineDisconnectedData();
					// Captured before _inCall is reset, so subscribers can tell a connected call
					// apart from one that never connected.
					lineDisconnectedData.InCallPriorToDisconnect = _inCall;
					_inCall = false;
					_dialingCall = false;

					string messageKey = null;

					String subtype;
					if (json == null || json["details"]["subtype"] == null) {
						// A missing subtype counts as a normal disconnect, which later marks a
						// guest for logout.
						subtype = "DISCONNECTED_NORMAL";
					} else {
						subtype = json["details"]["subtype"].Value;
					}
					switch (subtype) {
						case "DISCONNECTED_BUSY":
						case "DISCONNECTED_REJECT":
						case "DISCONNECTED_TEMPORARY_UNAVAILABLE":
							// For example, a guest whose call gets DISCONNECTED_REJECT sees
							// Unreachable, while a signed-in user sees Busy.
							if (subtype == "DISCONNECTED_REJECT" && _cloudService.GuestName != null) {
								messageKey = "Unreachable";
							} else {
								messageKey = "Busy";
							}
							break;
						case "DISCONNECTED_UNANSWERED":
							messageKey = "Unanswered";
							break;
						case "DISCONNECTED_UNREACHABLE":
						case "DISCONNECTED_UNKNOWN":
							messageKey = "Unreachable";
							break;
						case "DISCONNECTED_TRANSPORT_FAILURE":
							// A dropped call gets no message key, so no text is resolved for it;
							// only the flag and any redial string are passed on.
							lineDisconnectedData.CallDropped = true;
							if (json["details"]["redial"] != null) {
								lineDisconnectedData.RedialString = json["details"]["redial"].Value;
							}
							break;
					}

					// Each toggle runs only when muted, which leaves the next call unmuted.
					if (_microphoneMuted) {
						ToggleMuteMicrophone();
					}

					if (_videoMuted) {
						ToggleMuteVideo();
					}

					// Check if the local party disconnected the call.
					// If not, the call was likely disconnected remotely.
					// For guests, we log them out if they disconnected locally.
					if (subtype == "DISCONNECTED_LOCAL" || subtype == "DISCONNECTED_NORMAL" || subtype == "DISCONNECTED_UNKNOWN") {
						_shouldLogoutIfGuest = true;
					} else {
						_shouldLogoutIfGuest = false;
					}

					// Takes the same _lockObject as other users of _incomingParticipants.
					lock (_lockObject) {
						_incomingParticipants.Clear();
					}

					// Subtypes with no mapping, such as DISCONNECTED_LOCAL, publish Disconnected
					// with no message.
					if (messageKey != null) {
						lineDisconnectedData.Message = _textResolver.Get(messageKey);
					}

					_domainEventManager.Publish(DomainEventType.Disconnected, lineDisconnectedData);
					break;

				case "STATE_TERMINATED":
					StopFakeTransmittingVideoTimer();
					if (json != null && json["details"]["subtype"] != null) {
						string subtypeTerminated = json["details"]["subtype"].Value;
						// A redirect publishes Redirect at most once per stored dial string. The
						// break skips Terminated and all the cleanup below, even when no dial
						// string is stored.
						if (subtypeTerminated == "REDIRECTED") {
							if (_redirectDialString != null) {
								_domainEventManager.Publish(DomainEventType.Redirect, _redirectDialString);
								_redirectDialString = null;
							}
							break;
						}
					}

					_domainEventManager.Publish(DomainEventType.Terminated);

					// RecordingStateChanged is published only when the state actually changes.
					if (_recordingState != RecordingState.None) {
						_recordingState = RecordingState.None;
						_domainEventManager.Publish(DomainEventType.RecordingStateChanged);
					}

					if (_cloudService.GuestName != null) {

						// Guests get their media flags and presentation reset here.
						// _shouldLogoutIfGuest still holds the value set by the last
						// STATE_DISCONNECTED.
						if (_presentationState != PresentationState.None) {
							EndPresentation();
						}

						TransmittingAudio = false;
						TransmittingVideo = false;
						ReceivingVideo = false;
						ReceivingAudio = false;

						_domainEventManager.Publish(DomainEventType.LineChanged);
						_domainEventManager.Publish(DomainEventType.ReceivingRemoteVideo, false);

						if (_shouldLogoutIfGuest) {
							_conferences.Clear();
							_currentConference = null;

							//Seldetix doesn't give us any information about whether the CAM initiated the disconnect or not,
							//so the guest will just logout even if the disconnect came from the CAM - and in that case we'll miss the logout response.
							//We don't consider this very important, since we already logout internally at this point, the guest just doesn't know the tokenstore has been invalidated.
							Task.Run(() => _cloudService.Logout());
						}
					}

					break;

				case "VIDEO_H239_RX":
					_presentationState = PresentationState.Receiving;
					_domainEventManager.Publish(DomainEventType.PresentationStateChanged, _presentationState);
					break;

				case "VIDEO_H239_RX_END":
					// Receiving and sending presentations both end through EndPresentation, as
					// does a rejected token.
					EndPresentation();
					break;

				case "VIDEO_H239_TX_END":
					EndPresentation();
					break;

				case "AUDIO_TX":
					TransmittingAudio = true;
					_domainEventManager.Publish(DomainEventType.LineChanged);
					break;

				case "AUDIO_RX":
					ReceivingAudio = true;
					_domainEventManager.Publish(DomainEventType.ReceivingRemoteAudio, true);
					break;

				case "VIDEO_TX":
					// A real transmit notification stops the fake timer, so the actual state wins.
					StopFakeTransmittingVideoTimer();
					TransmittingVideo = true;
					// Only DISABLED becomes TX; any other channel value, including null, is left
					// as it is.
					if (_mediaChannelVideo == "DISABLED") {
						_mediaChannelVideo = "TX";
					}
					_domainEventManager.Publish(DomainEventType.LineChanged);
					break;

				case "VIDEO_RX":
					ReceivingVideo = true;
					_domainEventManager.Publish(DomainEventType.ReceivingRemoteVideo, true);
					break;

				case "DATA_TX":
					TransmittingData = true;
					_domainEventManager.Publish(DomainEventType.LineChanged);
					break;

				case "AUDIO_TX_END":
					TransmittingAudio = false;
					_domainEventManager.Publish(DomainEventType.LineChanged);
					break;

				case "AUDIO_RX_END":
					ReceivingAudio = false;
					_domainEventManager.Publish(DomainEventType.ReceivingRemoteAudio, false);
					break;

				case "VIDEO_TX_END":
					TransmittingVideo = false;
					// This reverses the VIDEO_TX change, and only when the value is TX.
					if (_mediaChannelVideo == "TX") {
						_mediaChannelVideo = "DISABLED";
					}
					_domainEventManager.Publish(DomainEventType.LineChanged);
					break;

				case "VIDEO_RX_END":
					ReceivingVideo = false;
					_domainEventManager.Publish(DomainEventType.ReceivingRemoteVideo, false);
					break;

				case "DATA_TX_END":
					TransmittingData = false;
					_domainEventManager.Publish(DomainEventType.LineChanged);
					break;

				case "PRESENTATION_TOKEN_REJECTED":
					EndPresentation();
					break;

				case "BAD_NETWORK_DETECTED":
					_domainEventManager.Publish(DomainEventType.NetworkQualityPoor);
					break;

				case "GOOD_NETWORK_DETECTED":
					_domainEventManager.Publish(DomainEventType.NetworkQualityGood);
					break;

				default:
					// Logs the type, possibly null, and changes no state.
					_logger.Warn("Unexpected CallNotification: {0}", type);
					break;
			}
		}
    }
}
