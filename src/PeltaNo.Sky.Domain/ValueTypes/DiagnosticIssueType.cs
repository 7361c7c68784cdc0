/*
 * Category of problem recorded when a diagnostic capture is started with
 * IDiagnosticService.StartCoroner.
 */
namespace PeltaNo.Sky.Domain.ValueTypes
{
	public enum DiagnosticIssueType
	{
		VideoRx,
		AudioRx,
		VideoTx,
		AudioTx,
		PresentationRx,
		PresentationTx,
		SignIn,
		Call,
		Interoperability,
		Other
	}
}
