using System;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Domain.ValueTypes;

namespace PeltaNo.Sky.Domain.Services
{
	/// <summary>
	/// Coordinates calls and conferences with the core, covering incoming and queued calls, media
	/// toggles, presentation and recording.
	/// </summary>
	public interface ICallManager
	{
		#region Conference (a collection of calls on the core)

		Conference GetCurrentConference();

		#endregion
		
		#region Call (something that exists in the core)

		bool IsInConference { get; }

		/// <summary>
		/// Several incoming calls can be pending at once; the "First" getters return only one of
		/// them.
		/// </summary>
		int NumberOfIncomingCalls { get; }

		Participant GetFirstIncomingParticipant();

		Conference GetFirstIncomingConference();

		string NewRemoteName { get; }

		string NewRemoteDialString { get; }

		/// <summary>
		/// Ignore and DropFromCurrentConference are separate operations from DropCall below.
		/// </summary>
		void Ignore();
		void DropFromCurrentConference();

		/// <summary>
		/// Remove a participant from the current conference (using DropCall)
		/// </summary>
		/// <remarks>
		/// Semantics unclear, but back-end implementation uses DropCall to
		/// remove a participant from the conference, which is how we want to implement it
		/// </remarks>
		/// <param name="participantId"></param>
		void RemoveParticipant(string participantId);

		void MergeNewConference();

		void MigrateToNewConference();

		#endregion

		#region Making/Canceling calls
		
		void MakeCall(CallType type, string displayName, string dialString);
		/// <summary>
		/// QueueCall stores a dial string that MakeQueuedCall places later; its bool result reports
		/// whether a queued call was placed.
		/// </summary>
		void QueueCall(string dialString, bool isGuest);
		bool MakeQueuedCall();

		/// <summary>
		/// Cancel outbound call,
		/// or cancel adding participant to conference.
		/// </summary>
		void CancelAddingParticipant();
		void AnswerCall();
		
		/// <summary>
		/// Cancel outbound call,
		/// or drop inbound call,
		/// or end current call,
		/// or drop all calls because decline answering inbound call
		/// </summary>
		void DropCall();
		
		TimeSpan LastCallDuration { get; }
	
		#endregion

		#region Controlling active call/conference
		
		bool MicrophoneMuted { get; }
		bool VideoMuted { get; }
		void ToggleMuteMicrophone();
		/// <summary>
		/// Unlike ToggleMuteMicrophone, this acts on every participant; the resulting states are
		/// listed in MuteAllState.
		/// </summary>
		void ToggleMuteAll();
		void ToggleMuteVideo();
		void SendCameraCommand(CameraCommand command);
		void SendDtmf(string dtmf);

		#endregion
		
		#region Working with presentation and recording

		/// <summary>
		/// The entries are delivered later through the PresentationEntriesAvailable event rather
		/// than returned.
		/// </summary>
		void GetPresEntries();
		void StartPresenting(PresentationEntry entry);
		void StopPresenting();
		void StartRecording();
		void StopRecording();

		bool InCall { get; }
		PresentationState CurrentPresentation { get; }
		RecordingState CurrentRecordingState { get; }
		bool TransmittingAudio { get; }
		bool TransmittingVideo { get; }
		bool TransmittingData { get; }
		bool ReceivingAudio { get; }
		bool ReceivingVideo { get; }

		bool DoNotDisturb { get; set; }

		#endregion

		#region Test Call
		/// <summary>
		/// If this sip server has a test call number
		/// </summary>
		bool TestCallEntryExists { get; }

		void MakeTestCall();
		#endregion
		
		#region Manual Dialing

		CallType CallType { get; }
		bool DialingCall { get; }

		/// <summary>
		/// A failure is reported through the ManualDialFailed event.
		/// </summary>
		void ManualDial(string manualDialString);

		bool OutboundIsVideo { get; }

		#endregion

	}
}
