/*
 * Lists the commands IDiagnosticService.SendDiagnosticCommand accepts, ranging from channel resets
 * and bit-rate requests to debug toggles. Members have no explicit values, so each number is its
 * position in the list.
 */
namespace PeltaNo.Sky.Domain.ValueTypes
{
	public enum DiagnosticCommand
	{
		RequestIntraFrame,
		ResetAudioChannel,
		ResetVideoChannel,
		ResetH224Channel,
		ResetFEC_TX,
		ResetFEC_RX,
		ToggleAECRecorder,
		RequestZeroBitRate,
		RequestPlusTenPercentBitRate,
		RequestMinusTenPercentBitRate,
		SendCapabilities,
		SendRoundtripDelay,
		KeepPresenterToken,
		ToggleMacroblockXRay,

		// Debug commands the data layer maps to the core's single-character debug codes.
		UploadLastCall,
		DisableFrontChannelVideo,
		ForceAPresentation,
		ToggleHEVCRX,
		ToggleHDPresentation,
		EnableMLSAudio,
		DisableLocalVideoLocalAudio,
		DisableBackChannelVideo,
		IncreaseIDR,
		DecreaseIDR,
		EnableCPV,
		EnableRXVSW,
		EnableTXVSW,
		EnableSpeakingTimer,
	}
}
