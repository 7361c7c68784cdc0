using System;
using PeltaNo.Sky.Domain.ValueTypes;

namespace PeltaNo.Sky.Domain.Services
{
	/// <summary>
	/// Sends low-level diagnostics to the core, collects coroner data and handles call feedback.
	/// </summary>
	public interface IDiagnosticService
	{
		/// <summary>
		/// Send a diagnostic command
		/// </summary>
		void SendDiagnosticCommand(DiagnosticCommand command);

		/// <summary>
		/// Send a regular text command to the core
		/// </summary>
		/// <param name="command"></param>
		void SendDiagnosticTextCommand(string command);

		/// <summary>
		/// Outcome arrives through the Coroner events, including the separate upload result.
		/// </summary>
		void StartCoroner(string fileName, DiagnosticIssueType issueType, string description);

		void StopCoroner();

		bool CollectUsageData { get; set; }

		bool ReceiveCallStatisticsData { get; set; }

		/// <summary>
		/// Raised only while ReceiveCallStatisticsData is on.
		/// </summary>
		event EventHandler<CallStatistics> CallStatisticsReceived;
		void ToggleAdvancedStatistics();

		bool CallFeedbackEnabled { get; }

		void SendCallFeedback(int value, string comment);

	}
}
