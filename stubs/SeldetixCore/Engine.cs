// Plain stand-in for the vendor's native Seldetix engine and its cloud service: a compact dispatcher
// that answers each JSON command with the responses and events the client waits for, computed from
// the command and the account, and keeps what the commands store (per user, in memory). It never
// reports the licence as loaded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace PeltaNo.Seldetix
{
	internal sealed unsafe class Engine
	{
		private sealed class Store
		{
			internal readonly List<JsonObject> contacts = new List<JsonObject>();
			internal readonly List<JsonObject> history = new List<JsonObject>();
			internal readonly Dictionary<string, List<JsonObject>> conversations = new Dictionary<string, List<JsonObject>>();
			internal int ids;
		}

		private sealed class Call
		{
			internal JsonObject conference, self, remote;
			internal bool incoming, connected, video, presenting, remotePresenting;
			internal DateTime start = DateTime.Now;
			internal string dtmf = "";
		}

		private const int DefaultSize = 32;
		private static readonly List<Engine> engines = new List<Engine>();
		private static readonly Dictionary<string, Store> stores = new Dictionary<string, Store>();
		private static readonly byte[] key = RandomNumberGenerator.GetBytes(32);
		private static int appIds, confIds;

		private readonly object sync = new object();
		private readonly List<(bool response, string name, string json)> queue = new List<(bool, string, string)>();
		private readonly JsonCallback onEvent, onResponse;
		private readonly CallStatsCallback onStats;
		private readonly int appId = Interlocked.Increment(ref appIds);
		private readonly List<Call> calls = new List<Call>();
		private readonly Dictionary<string, int> conversationRead = new Dictionary<string, int>();
		private readonly HashSet<string> joined = new HashSet<string>();
		private readonly Dictionary<string, JsonObject> formats = new Dictionary<string, JsonObject>();
		private readonly JsonObject userSettings = new JsonObject(), coreSettings = new JsonObject();
		private readonly string folder;
		private bool pumping, destroyed, cameraPrivacy, micMuted, synced, capturing;
		private int seqN;
		private Store store;
		private string user, displayName;
		private Timer statsTimer;

		internal Engine(string folder, JsonCallback onEvent, JsonCallback onResponse, CallStatsCallback onStats)
		{
			this.folder = folder;
			this.onEvent = onEvent;
			this.onResponse = onResponse;
			this.onStats = onStats;
			lock (engines)
			{
				engines.Add(this);
			}
		}

		internal static List<Engine> SignedIn(string user)
		{
			lock (engines)
			{
				return engines.Where(e => e.user == user).ToList();
			}
		}

		/// <summary>Runs one input under the core's lock, then hands out what it produced, in order.</summary>
		internal void Arrive(Action input)
		{
			lock (sync)
			{
				if (destroyed)
				{
					return;
				}
				input();
				if (pumping)
				{
					return;
				}
				pumping = true;
			}
			try
			{
				while (true)
				{
					(bool response, string name, string json) item;
					lock (sync)
					{
						if (destroyed || queue.Count == 0)
						{
							pumping = false;
							return;
						}
						item = queue[0];
						queue.RemoveAt(0);
					}
					UniStrAbstract* name = NativeMethods.CreateUniStr(item.name), data = NativeMethods.CreateUniStr(item.json);
					try
					{
						(item.response ? onResponse : onEvent)(name, data);
					}
					finally
					{
						NativeMethods.DestroyUniStr(name);
						NativeMethods.DestroyUniStr(data);
					}
				}
			}
			catch
			{
				lock (sync)
				{
					pumping = false;
				}
				throw;
			}
		}

		internal void Destroy()
		{
			lock (sync)
			{
				destroyed = true;
				queue.Clear();
				statsTimer?.Dispose();
			}
			lock (engines)
			{
				engines.Remove(this);
			}
		}

		internal void Start()
		{
			Event("startupLicenseNotification", new JsonObject { ["notification"] = "loadFailed" });
			Event("applicationNotification", new JsonObject { ["notification"] = "requestUserSettings" });
			Event("applicationNotification", new JsonObject { ["notification"] = "initCompleted" });
		}

		internal bool Handle(string json)
		{
			JsonObject command;
			try
			{
				command = JsonNode.Parse(json).AsObject();
			}
			catch (Exception e) when (e is JsonException || e is InvalidOperationException || e is ArgumentNullException)
			{
				return false;
			}
			string name = Str(command["command"]);
			JsonObject p = command["params"] as JsonObject ?? new JsonObject();
			// The response goes out ahead of the events the command causes.
			int mark = queue.Count;
			try
			{
				return Handle(name, p, mark);
			}
			catch (Exception e) when (e is InvalidOperationException || e is FormatException || e is NullReferenceException)
			{
				Respond(name, new JsonObject { ["returnValue"] = false, ["error"] = "WrongParameter", ["paramName"] = "params" }, mark);
				return false;
			}
		}

		private bool Handle(string name, JsonObject p, int mark)
		{
			Call call = calls.FirstOrDefault(c => c.connected);
			Call byId = calls.FirstOrDefault(c => Str(c.conference["id"]) == Str(p["conferenceId"]));
			bool ok = true;
			JsonObject result = new JsonObject();
			switch (name)
			{
				case "determineSupportedLogInTypes":
					Event("logInTypesNotification", new JsonObject { ["notification"] = "obtainedSupportedLogInTypes", ["supportedLoginTypes"] = "passwordOnly" });
					break;
				case "performAuthentication":
					SignIn(p);
					break;
				case "setUserSettings":
					Merge(userSettings, p["userSettings"] as JsonObject);
					break;
				case "setCoreSettings":
					Merge(coreSettings, p["coreSettings"] as JsonObject);
					break;
				case "getCoreSettings":
					if (ok = user != null)
					{
						result["coreSettings"] = CoreSettings();
					}
					break;
				case "syncContacts":
				case "getContacts":
					JsonArray contacts = Copy(store?.contacts);
					if (name == "syncContacts")
					{
						Event("contactsNotification", new JsonObject { ["type"] = "created", ["contacts"] = contacts });
					}
					else
					{
						result["contacts"] = contacts;
					}
					break;
				case "saveContact":
				case "saveMeeting":
					JsonObject fields = (p[name == "saveContact" ? "contact" : "meeting"] as JsonObject)?.DeepClone().AsObject() ?? new JsonObject();
					result["id"] = Save(Str(p["id"]) ?? Str(fields["id"]), fields, name == "saveContact" ? "STANDARD" : "MEETING");
					break;
				case "setFavorite":
					ok = Save(Str(p["id"]) ?? Str(p["contactId"]), new JsonObject { ["favorite"] = Bool(p["favorite"] ?? p["isFavorite"]) }, null) != null;
					break;
				case "deleteContact":
				case "deleteMeeting":
				case "deleteHistoryEntry":
					bool contact = name != "deleteHistoryEntry";
					JsonObject removed = Remove(contact ? store?.contacts : store?.history, Str(p["id"]));
					if (ok = removed != null)
					{
						Event(contact ? "contactNotification" : "historyEntryNotification", new JsonObject { ["type"] = "deleted", [contact ? "contact" : "historyEntry"] = removed });
					}
					break;
				case "syncHistory":
				case "getHistory":
					JsonArray history = Copy(store?.history);
					if (name == "getHistory")
					{
						result["history"] = history;
						break;
					}
					foreach (JsonNode entry in history)
					{
						Event("historyEntryNotification", new JsonObject { ["type"] = "created", ["historyEntry"] = entry.DeepClone() });
					}
					break;
				case "deleteHistory":
					Lock(() => store?.history.Clear());
					break;
				case "sendInstantMsg":
					result["messageId"] = Message(Str(p["destinationUri"]), "contact:self", Str(p["destinationUri"]), Str(p["message"]));
					break;
				case "getConversation":
					GetConversation(Str(p["id"]), p["limit"]?.GetValue<int>() ?? 0);
					result["id"] = Str(p["id"]);
					break;
				case "syncConversations":
					SyncConversations();
					break;
				case "joinConversation":
				case "leaveConversation":
				case "getConversationParticipants":
					string id = Str(p["id"]);
					if (name == "leaveConversation")
					{
						joined.Remove(id);
						Event("leaveConversationNotification", new JsonObject { ["id"] = id });
						break;
					}
					if (name == "joinConversation")
					{
						joined.Add(id);
					}
					Event("getConversationParticipantsNotification", new JsonObject { ["id"] = id, ["participants"] = joined.Contains(id) ? new JsonArray("contact:self") : new JsonArray() });
					break;
				case "makeCall":
					ok = MakeCall(Str(p["dialString"]), Str(p["calledDisplayString"]), Str(p["channels"]));
					break;
				case "answerCall":
				case "conferenceMigrateFromActive":
					Call ringing = name == "answerCall" ? calls.FirstOrDefault(c => !c.connected) : byId;
					if (ok = ringing != null && !ringing.connected)
					{
						// The ringing ends: self stops searching and joins.
						Event("conferenceSelfParticipantSearching", new JsonObject { ["type"] = "completed", ["conference"] = ringing.conference.DeepClone(), ["selfParticipant"] = ringing.self.DeepClone() });
						if (call != null)
						{
							End(call, "DISCONNECTED_LOCAL");
						}
						Connect(ringing);
					}
					break;
				case "conferenceMergeWithActive":
					if (ok = call != null && byId != null && !byId.connected)
					{
						calls.Remove(byId);
						Event("conferenceDestroyed", new JsonObject { ["conference"] = byId.conference.DeepClone() });
						Join(call, byId.remote);
					}
					break;
				case "dropCall":
					Call line = call ?? calls.FirstOrDefault();
					if (ok = line != null)
					{
						Leave(line);
					}
					break;
				case "conferenceAddParticipant":
					if (ok = byId != null && byId.connected)
					{
						Join(byId, Participant("p" + ++store.ids, Str(p["displayName"]), Str(p["dialString"]), "CONNECTED", false, Str(byId.self["id"])));
					}
					break;
				case "conferenceRemoveParticipant":
					JsonObject participant = byId == null ? null : Participants(byId).OfType<JsonObject>().FirstOrDefault(x => Str(x["id"]) == Str(p["participantId"]));
					if (ok = participant != null)
					{
						if (participant == byId.self)
						{
							Leave(byId);
							break;
						}
						Participants(byId).Remove(participant);
						participant["status"] = "DISCONNECTED";
						Event("conferenceParticipantLeft", new JsonObject { ["conference"] = byId.conference.DeepClone(), ["participant"] = participant.DeepClone() });
						if (Participants(byId).Count == 1 && byId.conference["meeting"] == null)
						{
							End(byId, "DISCONNECTED_NORMAL");
						}
					}
					break;
				case "setMicMuted":
					micMuted = Bool(p["micMuted"]);
					Event("micMutedNotification", new JsonObject { ["micMuted"] = micMuted });
					break;
				case "conferenceMuteAll":
				case "conferenceMuteParticipant":
					if (ok = byId != null)
					{
						bool muteAll = name == "conferenceMuteAll";
						if (muteAll)
						{
							byId.conference["muteAll"] = Bool(p["muted"]);
						}
						foreach (JsonObject x in Participants(byId).Where(x => muteAll ? x != byId.self : Str(x["id"]) == Str(p["participantId"])))
						{
							x["mute"] = Bool(p["muted"]);
						}
						Event("conferenceUpdated", new JsonObject { ["conference"] = byId.conference.DeepClone() });
					}
					break;
				case "setCameraPrivacyMode":
					cameraPrivacy = Bool(p["privacyMode"]);
					Event("cameraPrivacyModeNotification", new JsonObject { ["privacyMode"] = cameraPrivacy });
					break;
				case "sendDTMF":
					if (ok = call != null)
					{
						call.dtmf += Str(p["dtmf"]);
						result["dtmf"] = call.dtmf;
					}
					break;
				case "sendFECC":
					ok = call != null && call.video;
					break;
				case "getPresEntries":
					result["presEntries"] = new JsonArray();
					break;
				case "startPresentation":
				case "stopPresentation":
					bool start = name == "startPresentation";
					if (ok = call != null && call.presenting != start)
					{
						call.presenting = start;
						Event("presentationNotification", new JsonObject { ["status"] = start ? "STARTED" : "STOPPED" });
						if (!start)
						{
							CallEvent("VIDEO_H239_TX_END");
						}
					}
					break;
				case "conferenceStartRecording":
				case "conferenceStopRecording":
					bool record = name == "conferenceStartRecording";
					if (byId == null || !byId.connected)
					{
						ok = false;
						Event(record ? "conferenceRecordingDidNotStart" : "conferenceRecordingStopped", new JsonObject());
						break;
					}
					byId.conference["isRecording"] = record;
					byId.self["isRecording"] = record;
					Event(record ? "conferenceRecordingStarted" : "conferenceRecordingStopped", new JsonObject { ["conference"] = byId.conference.DeepClone(), ["recordingParticipant"] = byId.self.DeepClone() });
					break;
				case "requestVideoFormat":
					int width = p["width"]?.GetValue<int>() ?? 0, height = p["height"]?.GetValue<int>() ?? 0;
					if (ok = width > 0 && width <= 5000 && height > 0 && height <= 5000)
					{
						formats[Str(p["stream"]) ?? "people"] = p.DeepClone().AsObject();
					}
					break;
				case "StartCoroner":
					result["resCode"] = Coroner(Str(p["reportFile"]), p["issueContext"], Bool(p["upload"]));
					break;
				case "performUpdate":
					Event("softwareUpdateProgress", new JsonObject { ["status"] = "FAILED" });
					break;
				case "processDebugString":
				case "sendSurvey":
				case "skipUpdate":
				case "stopUpdate":
				case "StopCoroner":
				case "startAudioPlayback":
				case "stopAudioPlayback":
				case "setMicLevel":
				case "enableMicSignalPowerNotification":
					break;
				case "StartCapturerVideo":
				case "stopCapturerVideo":
					// The one camera: on until stopped.
					capturing = name == "StartCapturerVideo";
					break;
				case "moveLocalCamera":
					// The stand-in camera does not move.
					ok = false;
					break;
				default:
					ok = false;
					result["error"] = "UnknownCommand";
					break;
			}
			result["returnValue"] = ok;
			Respond(name, result, mark);
			return ok;
		}

		private void SignIn(JsonObject p)
		{
			string name = Str(p["username"]);
			string password = p["encpasswd"] != null ? Decrypt(Str(p["encpasswd"])) : Str(p["password"]);
			if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(password))
			{
				// The account's password page goes with the refusal.
				Event("authenticationNotification", new JsonObject { ["notification"] = "credentialNotValid", ["errorReasonCode"] = "INVALID_CREDENTIALS", ["passwordRecoveryURL"] = string.IsNullOrEmpty(name) ? null : "https://" + Domain(name) + "/passwordRecovery" });
				return;
			}
			lock (stores)
			{
				if (!stores.TryGetValue(name, out store))
				{
					stores[name] = store = new Store();
					// The account's test-call entry, sent with its contacts; it answers on the account's domain.
					store.contacts.Add(new JsonObject { ["id"] = "testcall", ["name"] = "Test call", ["sip_id"] = "testcall@" + Domain(name), ["contactType"] = "STANDARD", ["testCall"] = true });
				}
			}
			user = name;
			displayName = name.StartsWith("__guest__") ? "" : name.Split('@')[0];
			synced = false;
			Event("authenticationNotification", new JsonObject { ["notification"] = "authenticationSuccessful" });
			Event("endpointNotification", new JsonObject { ["endpoint"] = "sip", ["type"] = "STATUS_REGISTERED" });
		}

		private JsonObject CoreSettings()
		{
			var settings = new JsonObject
			{
				["sip_displayName"] = displayName,
				["sip_alias"] = user,
				["contactID"] = user,
				["extension"] = "",
				["clusterInboundPSTNCfg"] = new JsonObject { ["primaryNumber"] = "" },
				["enableInstantMsg"] = Bool(userSettings["enableInstantMsg"]),
				["useInstantMsgEncryption"] = Bool(userSettings["useInstantMsgEncryption"]),
				["favoritesEnabled"] = true,
				["enableMeetingCreation"] = true,
				["vcRecordingEnabled"] = true,
				["enableCollectSurvey"] = true,
				["coronerUpload"] = false,
				["enableSendClientStats"] = false,
				["pstnInboundPreferredNumbers"] = ""
			};
			// The account's web pages, on its domain.
			foreach (string page in new[] { "manageAccount", "changePassword", "vcRecording", "onlineHelp", "latestWhatsNew", "tpl", "guestInvite", "inviteUser", "clusterInboundPSTNNumberList" })
			{
				settings[page + "URL"] = "https://" + Domain(user) + "/" + page;
			}
			Merge(settings, coreSettings);
			if (!synced)
			{
				// Once a sign-in, after the user's settings: a reset, which the client answers with syncConversations.
				synced = true;
				Event("syncConversationsNotification", new JsonObject { ["type"] = "reset" });
			}
			return settings;
		}

		private string Save(string id, JsonObject fields, string contactType)
		{
			if (store == null)
			{
				return null;
			}
			JsonObject stored;
			bool created;
			lock (store)
			{
				stored = store.contacts.FirstOrDefault(c => Str(c["id"]) == id);
				if (created = stored == null)
				{
					if (contactType == null)
					{
						return null;
					}
					id = (store.ids++ + 1000).ToString();
					stored = new JsonObject { ["id"] = id, ["favorite"] = false, ["category"] = "PERSONAL", ["contactType"] = contactType, ["presenceStatus"] = "NOT_AVAILABLE", ["supportsInstantMsg"] = contactType == "STANDARD" };
					if (contactType == "MEETING")
					{
						// A meeting gets its number, and its invite link on the user's domain.
						stored["ownerID"] = user;
						stored["extension"] = id;
						stored["inviteURL"] = "https://" + Domain(user) + "/" + id;
					}
					store.contacts.Add(stored);
				}
				fields.Remove("id");
				Merge(stored, fields);
				if (string.IsNullOrEmpty(Str(stored["sip_id"])))
				{
					stored["sip_id"] = id;
				}
			}
			Event("contactNotification", new JsonObject { ["type"] = created ? "created" : "updated", ["contact"] = stored.DeepClone() });
			return id;
		}

		private JsonObject Remove(List<JsonObject> list, string id)
		{
			if (list == null)
			{
				return null;
			}
			lock (store)
			{
				JsonObject item = list.FirstOrDefault(x => Str(x["id"]) == id);
				list.Remove(item);
				return item;
			}
		}

		private string Message(string conversation, string source, string destination, string text)
		{
			if (store == null || string.IsNullOrEmpty(conversation))
			{
				return null;
			}
			string id = Guid.NewGuid().ToString("N");
			var message = new JsonObject
			{
				["message"] = text,
				["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
				["messageId"] = id,
				["conversationType"] = "Standard",
				["conversationId"] = conversation,
				["sourceUri"] = source,
				["sourceDisplayName"] = source == "contact:self" ? displayName : null,
				["destinationUri"] = destination,
				["destinationDisplayName"] = destination == "contact:self" ? displayName : null
			};
			lock (store)
			{
				List<JsonObject> messages;
				if (!store.conversations.TryGetValue(conversation, out messages))
				{
					store.conversations[conversation] = messages = new List<JsonObject>();
				}
				messages.Add(message);
			}
			return id;
		}

		private void GetConversation(string id, int limit)
		{
			var page = new JsonArray();
			int read, count = 0;
			conversationRead.TryGetValue(id ?? "", out read);
			if (store != null && id != null)
			{
				lock (store)
				{
					List<JsonObject> messages;
					if (store.conversations.TryGetValue(id, out messages))
					{
						count = messages.Count;
						int take = limit == 0 ? count - read : Math.Min(limit, count - read);
						foreach (JsonObject message in messages.Skip(count - read - take).Take(take))
						{
							page.Add(message.DeepClone());
						}
						conversationRead[id] = read += take;
					}
				}
			}
			var details = new JsonObject { ["id"] = id, ["messages"] = page };
			if (read >= count)
			{
				details["error"] = "NoMoreMessages";
			}
			Event("getConversationNotification", details);
		}

		private void SyncConversations()
		{
			var list = new JsonArray();
			conversationRead.Clear();
			Lock(() =>
			{
				foreach (string id in store.conversations.Keys)
				{
					list.Add(new JsonObject { ["id"] = id, ["conversationType"] = "Standard" });
				}
			});
			Event("syncConversationsNotification", new JsonObject { ["type"] = "created", ["conversations"] = list });
		}

		internal void Inbound(string sourceUri, string text)
		{
			// Messages reach the client the way it sends them: encrypted when it asked for that.
			if (Message(sourceUri, sourceUri, "contact:self", Bool(userSettings["useInstantMsgEncryption"]) ? Encrypt(text) : text) != null)
			{
				List<JsonObject> messages = store.conversations[sourceUri];
				Event("onInstantMsgReceived", new JsonObject { ["messages"] = new JsonArray(messages[messages.Count - 1].DeepClone()) });
			}
		}

		private static JsonObject Participant(string id, string name, string dialString, string status, bool self, string invitedBy)
		{
			return new JsonObject { ["id"] = id, ["displayName"] = name, ["dialstring"] = dialString, ["status"] = status, ["isSelf"] = self, ["isGuest"] = false, ["isRecording"] = false, ["invitedByParticipantId"] = invitedBy, ["mute"] = false, ["muteEnabled"] = true };
		}

		private Call NewCall(string dialString, string name, bool incoming, bool video)
		{
			var call = new Call { incoming = incoming, video = video };
			string id = "c" + Interlocked.Increment(ref confIds);
			call.remote = Participant(id + "p1", name, dialString, incoming ? "CONNECTED" : "SEARCHING", false, incoming ? null : id + "p0");
			call.self = Participant(id + "p0", displayName, "contact:self", incoming ? "SEARCHING" : "CONNECTED", true, incoming ? id + "p1" : null);
			call.conference = new JsonObject
			{
				["id"] = id, ["dialstring"] = dialString, ["name"] = name, ["displayName"] = name, ["start_timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
				["callEscalationEnabled"] = true, ["kickEnabled"] = true, ["isPublicRoom"] = false, ["isActive"] = false, ["recordingEnabled"] = true, ["isRecording"] = false,
				["muteAllEnabled"] = false, ["muteAll"] = false, ["participants"] = new JsonArray(call.self, call.remote)
			};
			// A call to a stored meeting is that meeting's conference.
			JsonObject meeting = null;
			Lock(() => meeting = store.contacts.FirstOrDefault(c => Str(c["contactType"]) == "MEETING" && (dialString == "contact:" + Str(c["id"]) || dialString == Str(c["sip_id"]) || dialString == Str(c["extension"]))));
			if (meeting != null)
			{
				call.conference["extension"] = meeting["extension"]?.DeepClone();
				call.conference["meeting"] = new JsonObject { ["id"] = Str(meeting["id"]), ["ownerID"] = Str(meeting["ownerID"]), ["moderatorID"] = Str(meeting["moderatorID"]), ["lecturerID"] = Str(meeting["lecturerID"]) };
				// The room is no participant: self is alone in it until others join. Mute all is a meeting's.
				Participants(call).Remove(call.remote);
				call.conference["muteAllEnabled"] = true;
			}
			calls.Add(call);
			Event("conferenceCreated", new JsonObject { ["conference"] = call.conference.DeepClone() });
			return call;
		}

		private static JsonArray Participants(Call call)
		{
			return call.conference["participants"].AsArray();
		}

		private bool MakeCall(string dialString, string name, string channels)
		{
			if (user == null || string.IsNullOrEmpty(dialString) || calls.Any(c => c.connected))
			{
				return false;
			}
			Call call = NewCall(dialString, name ?? dialString, false, channels == null || channels.Contains("VIDEO"));
			CallEvent("STATE_DIALTONE");
			CallEvent("STATE_REMOTE_RINGING");
			Connect(call);
			return true;
		}

		internal void Incoming(string name, string dialString)
		{
			Call call = NewCall(dialString, name, true, true);
			Event("conferenceSelfParticipantSearching", new JsonObject { ["type"] = "started", ["conference"] = call.conference.DeepClone(), ["selfParticipant"] = call.self.DeepClone() });
			CallEvent("STATE_INCOMING");
		}

		private void Connect(Call call)
		{
			call.connected = true;
			call.start = DateTime.Now;
			call.self["status"] = "CONNECTED";
			call.remote["status"] = "CONNECTED";
			call.conference["isActive"] = true;
			Event("conferenceUpdated", new JsonObject { ["conference"] = call.conference.DeepClone() });
			CallEvent("STATE_CONNECTED", "mediaChannels", new JsonObject { ["Video"] = call.video ? "TX" : "DISABLED", ["H239"] = "DISABLED" });
			CallEvent("AUDIO_TX");
			CallEvent("AUDIO_RX");
			if (call.video)
			{
				CallEvent("VIDEO_RX");
				CallEvent("VIDEO_TX");
				// The far-end camera control channel.
				CallEvent("DATA_TX");
			}
			statsTimer = statsTimer ?? new Timer(_ => Stats(), null, 1000, 1000);
		}

		private void Join(Call call, JsonObject participant)
		{
			participant["status"] = "CONNECTED";
			participant["invitedByParticipantId"] = call.self["id"]?.DeepClone();
			Participants(call).Add(participant.DeepClone());
			Event("conferenceParticipantJoined", new JsonObject { ["conference"] = call.conference.DeepClone(), ["participant"] = participant.DeepClone() });
		}

		/// <summary>Self leaves: a connected call ends, a ringing one is declined (a missed call).</summary>
		private void Leave(Call call)
		{
			if (!call.connected)
			{
				call.self["status"] = "DISCONNECTED";
				Event("conferenceSelfParticipantSearching", new JsonObject { ["type"] = "completed", ["conference"] = call.conference.DeepClone(), ["selfParticipant"] = call.self.DeepClone() });
			}
			End(call, "DISCONNECTED_LOCAL");
		}

		private void End(Call call, string subtype)
		{
			calls.Remove(call);
			call.conference["isActive"] = false;
			// Presentations and media end with the call.
			if (call.presenting)
			{
				Event("presentationNotification", new JsonObject { ["status"] = "STOPPED" });
				CallEvent("VIDEO_H239_TX_END");
			}
			if (call.remotePresenting)
			{
				CallEvent("VIDEO_H239_RX_END");
			}
			if (call.connected)
			{
				foreach (string media in call.video ? new[] { "AUDIO_TX", "AUDIO_RX", "VIDEO_TX", "VIDEO_RX", "DATA_TX" } : new[] { "AUDIO_TX", "AUDIO_RX" })
				{
					CallEvent(media + "_END");
				}
			}
			if (call.connected || !calls.Any(c => c.connected))
			{
				CallEvent("STATE_DISCONNECTED", "subtype", subtype);
				CallEvent("STATE_TERMINATED");
			}
			Event("conferenceDestroyed", new JsonObject { ["conference"] = call.conference.DeepClone() });
			if (!calls.Any(c => c.connected))
			{
				statsTimer?.Dispose();
				statsTimer = null;
			}
			string dialString = Str(call.remote["dialstring"]);
			JsonObject contact;
			lock (store)
			{
				contact = store.contacts.FirstOrDefault(c => Str(c["sip_id"]) == dialString || "contact:" + Str(c["id"]) == dialString);
			}
			var entry = new JsonObject
			{
				["id"] = Str(call.conference["id"]),
				["start_date"] = call.start.ToString("yyyy-MM-dd HH:mm:ss"),
				["end_date"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
				["contact"] = contact?.DeepClone(),
				["remote_party"] = dialString,
				["remote_display_string"] = Str(call.remote["displayName"]),
				["call_type"] = !call.incoming ? "outgoing" : call.connected ? "incoming" : "missed",
				["start_timestamp"] = call.start.ToString("yyyyMMddHHmmssfff"),
				["end_timestamp"] = DateTime.Now.ToString("yyyyMMddHHmmssfff"),
				["is_guest"] = user.StartsWith("__guest__")
			};
			lock (store)
			{
				store.history.Add(entry);
			}
			Event("historyEntryNotification", new JsonObject { ["type"] = "created", ["historyEntry"] = entry.DeepClone() });
		}

		internal void RemotePresenting(bool presenting)
		{
			Call call = calls.FirstOrDefault(c => c.connected);
			if (call != null && call.remotePresenting != presenting)
			{
				call.remotePresenting = presenting;
				CallEvent(presenting ? "VIDEO_H239_RX" : "VIDEO_H239_RX_END");
			}
		}

		/// <summary>Local frames while the camera captures and is not private, remote people and presentation while the call carries them.</summary>
		internal bool StreamSize(FrameSource source, out int width, out int height)
		{
			lock (sync)
			{
				Call call = calls.FirstOrDefault(c => c.connected);
				bool on = source == FrameSource.Local ? capturing && !cameraPrivacy : source == FrameSource.Remote ? call != null && call.video : call != null && call.remotePresenting;
				JsonObject format;
				formats.TryGetValue(source == FrameSource.Presentation ? "presentation" : "people", out format);
				width = source != FrameSource.Local && format != null ? format["width"].GetValue<int>() : DefaultSize;
				height = source != FrameSource.Local && format != null ? format["height"].GetValue<int>() : DefaultSize;
				return on;
			}
		}

		private int Coroner(string reportFile, JsonNode issueContext, bool upload)
		{
			if (string.IsNullOrEmpty(reportFile))
			{
				return -3;
			}
			Event("coronerEvent", new JsonObject { ["info"] = "started" });
			try
			{
				var report = new JsonObject { ["issueContext"] = issueContext?.DeepClone(), ["user"] = user, ["folder"] = folder, ["calls"] = calls.Count, ["micMuted"] = micMuted };
				File.WriteAllText(reportFile, report.ToJsonString());
				Event("coronerEvent", new JsonObject { ["report"] = reportFile });
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
			{
				Event("coronerEvent", new JsonObject { ["failed"] = e.Message });
			}
			if (upload)
			{
				// There is no upload service behind the stand-in.
				Event("coronerEvent", new JsonObject { ["uploadFailed"] = true });
			}
			return 1;
		}

		private void Stats()
		{
			int width, height, shareWidth, shareHeight;
			bool video = StreamSize(FrameSource.Remote, out width, out height);
			bool share = StreamSize(FrameSource.Presentation, out shareWidth, out shareHeight);
			lock (sync)
			{
				if (destroyed || !calls.Any(c => c.connected))
				{
					return;
				}
			}
			var stats = (CallStats*)LowMemory.Alloc(8 + 6 * sizeof(CallStatsData));
			stats->count = 6;
			for (int i = 0; i < 6; i++)
			{
				int media = i / 2;
				bool rx = i % 2 == 0;
				CallStatsData* data = NativeMethods.GetCallStatsData(stats, media, i % 2, 0);
				// Blank media carries no codec; the video sizes are those of the frames handed out.
				data->codec = NativeMethods.CreateUniStr("");
				if (media == 1 && video && (rx || capturing && !cameraPrivacy))
				{
					data->videoWidth = rx ? width : DefaultSize;
					data->videoHeight = rx ? height : DefaultSize;
				}
				else if (media == 2 && share && rx)
				{
					data->videoWidth = shareWidth;
					data->videoHeight = shareHeight;
				}
			}
			try
			{
				onStats(stats);
			}
			finally
			{
				for (int i = 0; i < 6; i++)
				{
					NativeMethods.DestroyUniStr(NativeMethods.GetCallStatsData(stats, i / 2, i % 2, 0)->codec);
				}
				LowMemory.Free(stats);
			}
		}

		private void CallEvent(string type, string key = null, JsonNode value = null)
		{
			var details = new JsonObject { ["type"] = type };
			if (key != null)
			{
				details[key] = value;
			}
			Event("callNotification", details);
		}

		private void Event(string name, JsonObject details)
		{
			queue.Add((false, name, new JsonObject { ["seqN"] = ++seqN, ["event"] = name, ["details"] = details }.ToJsonString()));
		}

		private void Respond(string command, JsonObject result, int mark)
		{
			queue.Insert(mark, (true, command, new JsonObject { ["appId"] = appId, ["seqN"] = ++seqN, ["command"] = command, ["broadcast"] = false, ["result"] = result }.ToJsonString()));
		}

		private void Lock(Action action)
		{
			if (store != null)
			{
				lock (store)
				{
					action();
				}
			}
		}

		private JsonArray Copy(List<JsonObject> list)
		{
			var array = new JsonArray();
			Lock(() => list.ForEach(x => array.Add(x.DeepClone())));
			return array;
		}

		private static void Merge(JsonObject target, JsonObject source)
		{
			foreach (KeyValuePair<string, JsonNode> pair in source?.ToList() ?? new List<KeyValuePair<string, JsonNode>>())
			{
				target[pair.Key] = pair.Value?.DeepClone();
			}
		}

		/// <summary>The part of the account after '@'; an account without one is its own domain.</summary>
		private static string Domain(string account)
		{
			return account.Split('@').Last();
		}

		private static string Str(JsonNode node)
		{
			return node == null ? null : node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>() : node.ToJsonString();
		}

		private static bool Bool(JsonNode node)
		{
			return node != null && node.GetValueKind() == JsonValueKind.True;
		}

		internal static string Encrypt(string text)
		{
			using (Aes aes = Aes.Create())
			{
				aes.Key = key;
				byte[] iv = aes.IV, cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), iv);
				return Convert.ToBase64String(iv.Concat(cipher).ToArray());
			}
		}

		internal static string Decrypt(string text)
		{
			try
			{
				byte[] bytes = Convert.FromBase64String(text ?? "");
				using (Aes aes = Aes.Create())
				{
					aes.Key = key;
					return Encoding.UTF8.GetString(aes.DecryptCbc(bytes.AsSpan(16), bytes.AsSpan(0, 16)));
				}
			}
			catch (Exception e) when (e is FormatException || e is CryptographicException || e is ArgumentException)
			{
				return "";
			}
		}
	}
}
