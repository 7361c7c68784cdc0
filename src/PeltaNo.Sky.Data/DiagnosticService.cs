/*
 * Connects the application's diagnostic features to CloudService in both directions. Outgoing
 * requests, such as debug strings, coroner start and stop, usage-data settings and call feedback,
 * are built as Command objects and passed to cloudService.SendCommand. Incoming coroner events,
 * StartCoroner responses and call statistics arrive through three CloudService events subscribed
 * in the constructor. They are turned into log entries, domain events published on
 * domainEventManager, or the CallStatisticsReceived event. Dispose detaches those handlers and
 * clears cloudService. Every other member dereferences cloudService, so they must be called before
 * Dispose.
 */
namespace PeltaNo.Sky.Data
{
	using System;
	using System.Collections.Generic;
	using System.Dynamic;
	using PeltaNo.Sky.Data.Seldetix;
	using PeltaNo.Sky.Domain.Services;
	using PeltaNo.Sky.Domain.ValueTypes;
	using Newtonsoft.Json;
	using NLog;
	using CallStatistics = PeltaNo.Seldetix.CallStatistics;

	public class DiagnosticService : IDiagnosticService, IDisposable
	{
		#region Members

		/// <summary>
		/// Not readonly because Dispose sets it to null. The null check there makes a second
		/// Dispose do nothing.
		/// </summary>
		private CloudService cloudService;

		private readonly IDomainEventManager domainEventManager;

		/// <summary>
		/// Maps each supported command to the short debug string that
		/// SendDiagnosticCommandToService sends. A DiagnosticCommand value with no entry here is
		/// rejected by SendDiagnosticCommand.
		/// </summary>
		private readonly Dictionary<DiagnosticCommand, string> commands;
		/// <summary>
		/// Maps each issue type to the reason text that StartCoroner places in the issueContext
		/// parameter.
		/// </summary>
		private readonly Dictionary<DiagnosticIssueType, string> issueTypes;

		/// <summary>
		/// Records the last S1/S0 switch this instance sent. It starts false, so setting the
		/// property to false before ever setting it to true sends nothing.
		/// </summary>
		private bool receiveCallStatisticsData;

		private static readonly Logger logger = LogManager.GetLogger(typeof(DiagnosticService).Name);
		#endregion


		/// <summary>
		/// Starts with an empty delegate, so CallStatsReceived can raise it without checking for
		/// subscribers.
		/// </summary>
		public event EventHandler<Domain.ValueTypes.CallStatistics> CallStatisticsReceived = delegate { };


		public DiagnosticService(CloudService cloudService, IDomainEventManager domainEventManager)
		{
			if (cloudService == null)
			{
				throw new ArgumentNullException("cloudService");
			}

			if (domainEventManager == null)
			{
				throw new ArgumentNullException("domainEventManager");
			}

			this.cloudService = cloudService;
			this.domainEventManager = domainEventManager;

			// The handlers are attached until Dispose, and CloudService holds a reference to this
			// instance through them.
			cloudService.EventReceived += SeldetixEventReceived;
			cloudService.ResponseReceived += SeldetixResponseReceived;
			cloudService.CallStatsReceived += CallStatsReceived;

			this.commands = new Dictionary<DiagnosticCommand, string>()
				                {
					                {DiagnosticCommand.UploadLastCall, "U"},
					                {DiagnosticCommand.DisableFrontChannelVideo, "A"},
					                {DiagnosticCommand.ForceAPresentation, "V"},
					                {DiagnosticCommand.ToggleHEVCRX, "H"},
					                {DiagnosticCommand.ToggleHDPresentation, "F"},
					                {DiagnosticCommand.EnableMLSAudio, "G"},
					                {DiagnosticCommand.DisableLocalVideoLocalAudio, "L"},
					                {DiagnosticCommand.DisableBackChannelVideo, "B"},
					                {DiagnosticCommand.IncreaseIDR, "+"},
					                {DiagnosticCommand.DecreaseIDR, "-"},
					                {DiagnosticCommand.EnableCPV, "C"},
					                {DiagnosticCommand.EnableRXVSW, "R"},
					                {DiagnosticCommand.EnableTXVSW, "T"},
					                {DiagnosticCommand.EnableSpeakingTimer, "D"},
				                };

			this.issueTypes = new Dictionary<DiagnosticIssueType, string>()
				                  {
					                  {DiagnosticIssueType.VideoRx, "NO_VIDEO_RX"},
					                  {DiagnosticIssueType.AudioRx, "NO_AUDIO_RX"},
					                  {DiagnosticIssueType.VideoTx, "NO_VIDEO_TX"},
					                  {DiagnosticIssueType.AudioTx, "NO_AUDIO_TX"},
					                  {DiagnosticIssueType.PresentationRx, "NO_PRESENTATION_RX"},
					                  {DiagnosticIssueType.PresentationTx, "NO_PRESENTATION_TX"},
					                  {DiagnosticIssueType.SignIn, "UNABLE_TO_SIGN_IN"},
					                  {DiagnosticIssueType.Call, "UNABLE_TO_MAKE_A_CALL"},
					                  {DiagnosticIssueType.Interoperability, "INTEROPERABILITY_ISSUE"},
					                  {DiagnosticIssueType.Other, "UNSPECIFIED"},
				                  };
		}


		/// <summary>
		/// Removes the three handlers added in the constructor, which stops any further domain
		/// events from this instance.
		/// </summary>
		public void Dispose()
		{
			if (cloudService != null)
			{
				cloudService.EventReceived -= SeldetixEventReceived;
				cloudService.ResponseReceived -= SeldetixResponseReceived;
				cloudService.CallStatsReceived -= CallStatsReceived;
				cloudService = null;
			}
		}


		public void SendDiagnosticCommand(DiagnosticCommand command)
		{
			// Guards against enum values outside the table, for example an integer cast to
			// DiagnosticCommand. Such a value throws ArgumentException instead of
			// KeyNotFoundException.
			if (!this.commands.ContainsKey(command))
			{
				throw new ArgumentException("command");
			}

			this.SendDiagnosticCommandToService(this.commands[command]);
		}


		/// <summary>
		/// Sends the text with no validation beyond the upper-casing in
		/// SendDiagnosticCommandToService, so "s1" has the same effect as "S1".
		/// </summary>
		public void SendDiagnosticTextCommand(string command)
		{
			this.SendDiagnosticCommandToService(command);
		}


		/// <summary>
		/// Only sends the request. Success or failure of the start comes back later through
		/// SeldetixResponseReceived, and progress comes through SeldetixEventReceived.
		/// </summary>
		public void StartCoroner(string fileName, DiagnosticIssueType issueType, string description)
		{
			if (!issueTypes.ContainsKey(issueType))
			{
				throw new ArgumentException("issueType");
			}

			var cmd = new Command("StartCoroner");
			cmd.AddParameter("reportFile", fileName);

			// The reason and description travel together as one nested object under the
			// issueContext parameter. Description is set even when null.
			dynamic cmdParams = new ExpandoObject();
			cmdParams.reason = this.issueTypes[issueType];
			cmdParams.description = description;

			cmd.AddParameter("issueContext", cmdParams);
			// Whether the report is uploaded is taken from CloudService's current setting, not
			// chosen by the caller.
			cmd.AddParameter("upload", this.cloudService.CoronerUpload);

			cloudService.SendCommand(cmd);
		}


		public void StopCoroner()
		{
			var cmd = new Command("StopCoroner");

			cloudService.SendCommand(cmd);
		}


		public bool CollectUsageData
		{
			get
			{
				return cloudService.CollectUsageData;
			}

			set
			{
				// The setter assigns nothing locally. It only asks the core to save
				// enableSendClientStats, and the getter keeps returning whatever cloudService
				// reports. An equal value sends no command.
				if (cloudService.CollectUsageData != value)
				{
					dynamic collectUsageData = new ExpandoObject();
					collectUsageData.enableSendClientStats = value;

					var cmd = new Command("setCoreSettings");

					cmd.AddParameter("save", true);
					cmd.AddParameter("coreSettings", collectUsageData);

					cloudService.SendCommand(cmd);
				}
			}
		}


		public bool CallFeedbackEnabled
		{
			get
			{
				return cloudService.CallFeedbackEnabled;
			}
		}


		public bool ReceiveCallStatisticsData
		{
			get
			{
				return receiveCallStatisticsData;
			}

			set
			{
				// Skipping unchanged values avoids resending. Setting true twice sends S1 only
				// once.
				if (receiveCallStatisticsData == value)
				{
					return;
				}

				receiveCallStatisticsData = value;
				
				if (receiveCallStatisticsData)
				{
					SendDiagnosticCommandToService("S1");
				}
				else
				{
					SendDiagnosticCommandToService("S0");
				}
			}
		}


		/// <summary>
		/// Unlike ReceiveCallStatisticsData, this plain S toggle is not tracked in
		/// receiveCallStatisticsData.
		/// </summary>
		public void ToggleAdvancedStatistics()
		{
			SendDiagnosticCommandToService("S");
		}


		public void SendCallFeedback(int value, string comment)
		{
			dynamic callFeedbackData = new ExpandoObject();
			callFeedbackData.callRating = value;

			// With a null comment the data object carries only callRating. For example, a rating
			// of 4 sends data with callRating = 4 and nothing else.
			if (comment != null)
			{
				callFeedbackData.comment = comment;
			}

			var callFeedback = new Command("sendSurvey");
			callFeedback.AddParameter("type", "CALL_RATING_V1");
			callFeedback.AddParameter("data", callFeedbackData);
			callFeedback.AddParameter("includeLastCall", true);

			cloudService.SendCommand(callFeedback);
		}


		/// <summary>
		/// One coroner event can publish several domain events, in this order: CoronerStarted when
		/// info is "started", then either CoronerSucceeded or CoronerFailed, then either
		/// CoronerUploadSucceeded or CoronerUploadFailed. For example, details containing report
		/// and uploadId publishes CoronerSucceeded, then CoronerUploadSucceeded with the uploadId
		/// value.
		/// </summary>
		private void SeldetixEventReceived(object sender, SeldetixEventArgs e)
		{
			if (e.Name == Events.CoronerEvent)
			{
				dynamic response = JsonConvert.DeserializeObject<object>(e.Data);
				
				if (response["details"]["info"] != null && response["details"]["info"].Value == "started")
				{
					this.domainEventManager.Publish(DomainEventType.CoronerStarted, null);
				}
				
				// A report entry takes precedence. CoronerFailed is published only when there is
				// no report and failed is present.
				if (response["details"]["report"] != null)
				{
					this.domainEventManager.Publish(DomainEventType.CoronerSucceeded, null);
				}
				else
				{
					if (response["details"]["failed"] != null)
					{
						this.domainEventManager.Publish(DomainEventType.CoronerFailed, null);
					}
				}
				
				// Likewise, uploadFailed is checked only when no uploadId is present. The uploadId
				// value is passed as the event payload.
				if (response["details"]["uploadId"] != null)
				{
					this.domainEventManager.Publish(DomainEventType.CoronerUploadSucceeded, response["details"]["uploadId"].Value);
				
				}
				else
				{
					if (response["details"]["uploadFailed"] != null)
					{
						this.domainEventManager.Publish(DomainEventType.CoronerUploadFailed, null);
					}
				}
			}
		}


		/// <summary>
		/// Only StartCoroner responses are handled here, and resCode 1 means success. Any other
		/// code is only logged, with no domain event. For example, -4 logs "startCoroner" command
		/// failed, resCode = -4, 'Coroner is already running'.
		/// </summary>
		private void SeldetixResponseReceived(object sender, SeldetixResponseArgs e)
		{
			if (e.Name == "StartCoroner")
			{
				dynamic response = JsonConvert.DeserializeObject<object>(e.Data);

				// Json.NET holds JSON integers as Int64, so the value is read into a long.
				long resCode = response["result"]["resCode"].Value;

				if (resCode != 1)
				{
					string error = string.Format("\"startCoroner\" command failed, resCode = {0}", resCode);

					string reason = null;
					switch (resCode)
					{
						case -1: reason = "Cannot start the coroner thread"; break;
						case -2: reason = "Cannot instance the coroner thread"; break;
						case -3: reason = "Invalid file name for the archive"; break;
						case -4: reason = "Coroner is already running"; break;
						case -5: reason = "Unable to create the coroner instance"; break;
						default: reason = "Unknown error"; break;
					}

					error = string.Format("{0}, '{1}'", error, reason);
					logger.Error(error);
				}
			}
		}


		/// <summary>
		/// Every debug command, whether from the table, free text or the S/S0/S1 switches, goes
		/// through this one command with lineNum 0. Its text is upper-cased with invariant rules,
		/// and a null text throws here.
		/// </summary>
		private void SendDiagnosticCommandToService(string commandText)
		{
			var cmd = new Command("processDebugString");
			cmd.AddParameter("lineNum", 0);
			cmd.AddParameter("debugString", commandText.ToUpperInvariant());

			cloudService.SendCommand(cmd);
		}


		/// <summary>
		/// Builds a domain copy of all six media streams and adds receive and send totals. The same
		/// object is handed first to CallStatisticsReceived subscribers and then to the domain
		/// event manager.
		/// </summary>
		private void CallStatsReceived(object sender, CallStatistics stats)
		{
			var statsData = new Domain.ValueTypes.CallStatistics()
				                {
					                AudioRX = Convert(stats.audioRX),
					                AudioTX = Convert(stats.audioTX),
					                VideoRX = Convert(stats.videoRX),
					                VideoTX = Convert(stats.videoTX),
					                PresentationRX = Convert(stats.presentationRX),
					                PresentationTX = Convert(stats.presentationTX),                
				                };

			// Each total is the sum of the current bitrates of the audio, video and presentation
			// streams in that direction. For example, audio 64 + video 1000 + presentation 0 gives
			// an RXTotal of 1064.
			statsData.RXTotal = statsData.AudioRX.CurBitrate + statsData.VideoRX.CurBitrate + statsData.PresentationRX.CurBitrate;
			statsData.TXTotal = statsData.AudioTX.CurBitrate + statsData.VideoTX.CurBitrate + statsData.PresentationTX.CurBitrate;

			this.CallStatisticsReceived(this, statsData);
			this.domainEventManager.Publish(DomainEventType.CurrentCallStatisticsChanged, statsData);

		}


		/// <summary>
		/// Copies every listed field one to one, with no unit conversion or filtering, so the
		/// domain values match those reported by the core.
		/// </summary>
		private static Domain.ValueTypes.CallStatisticsData Convert(PeltaNo.Seldetix.CallStatisticsData seldetixData)
		{
			return new Domain.ValueTypes.CallStatisticsData
				       {
					       ClockRate = seldetixData.clockRate,
					       Codec = seldetixData.codec,
					       CodecAnnexes = seldetixData.codecAnnexes,
					       CurBitrate = seldetixData.curBitrate,
					       CurBitrateOvh = seldetixData.curBitrateOvh,
					       CurFecBitrateOvh = seldetixData.curFecBitrateOvh,
					       CurMaxBitrateOvh = seldetixData.curMaxBitrateOvh,
					       FecNumPacketsRecovered = seldetixData.fecNumPacketsRecovered,
					       FecNumPacketsRecoveredDelta = seldetixData.fecNumPacketsRecoveredDelta,
					       IsEnabled_RTP_NACK_TX = seldetixData.isEnabled_RTP_NACK_TX,
					       IsEncrypted = seldetixData.isEncrypted,
					       IsEncryptionKeySecure = seldetixData.isEncryptionKeySecure,
					       LastBitrateReq = seldetixData.lastBitrateReq,
					       MaxBitrate = seldetixData.maxBitrate,
					       NumBitrateReq = seldetixData.numBitrateReq,
					       NumBitrateReqDelta = seldetixData.numBitrateReqDelta,
					       RtcpIP = seldetixData.rtcpIP,
					       RtcpPort = seldetixData.rtcpPort,
					       RtpIP = seldetixData.rtpIP,
					       RtpJitterMs = seldetixData.rtpJitterMs,
					       RtpLostPercentage = seldetixData.rtpLostPercentage,
					       RtpLostPercentageCumulative = seldetixData.rtpLostPercentageCumulative,
					       RtpLostPercentageCumulativeNACK = seldetixData.rtpLostPercentageCumulativeNACK,
					       RtpLostPercentageNACK = seldetixData.rtpLostPercentageNACK,
					       RtpNumPackets = seldetixData.rtpNumPackets,
					       RtpNumPacketsDelta = seldetixData.rtpNumPacketsDelta,
					       RtpNumPacketsDeltaNACK = seldetixData.rtpNumPacketsDeltaNACK,
					       RtpNumPacketsLost = seldetixData.rtpNumPacketsLost,
					       RtpNumPacketsLostDelta = seldetixData.rtpNumPacketsLostDelta,
					       RtpNumPacketsLostDeltaNACK = seldetixData.rtpNumPacketsLostDeltaNACK,
					       RtpNumPacketsLostNACK = seldetixData.rtpNumPacketsLostNACK,
					       RtpNumPacketsNACK = seldetixData.rtpNumPacketsNACK,
					       RtpPort = seldetixData.rtpPort,
					       RtpRoundtripMs = seldetixData.rtpRoundtripMs,                       
					       VideoCodecErrors = seldetixData.videoCodecErrors,
					       VideoFps = seldetixData.videoFps,
					       VideoHeight = seldetixData.videoHeight,
					       VideoNumFastupdateReq = seldetixData.videoNumFastupdateReq,
					       VideoNumFastupdateReqDelta = seldetixData.videoNumFastupdateReqDelta,
					       VideoNumIntraFramesDelta = seldetixData.videoNumIntraFramesDelta,
					       VideoWidth = seldetixData.videoWidth
				       };
		}
	}
}
