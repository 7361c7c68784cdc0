/*
 * Compares a given Version with a newer release and downloads it.
 */
using System;

namespace PeltaNo.Sky.Domain.Services
{
	public interface ISoftwareUpdate
	{
		string NewVersion { get; }

		void StartDownload();

		void CancelDownload();

		bool IsNewerVersionAvailable(Version current);
	}
}
