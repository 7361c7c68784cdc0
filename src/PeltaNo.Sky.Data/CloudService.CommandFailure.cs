/*
 * Parses a JSON command response, reporting failure when result.returnValue is false and logging
 * it unless the command is stopCapturerVideo.
 */
using System;
using PeltaNo.Sky.Domain.Services;
using Newtonsoft.Json;

namespace PeltaNo.Sky.Data
{

	public partial class CloudService : ILogin, IDisposable
	{

		internal static bool CheckForCommandFailure(string data)
		{
			dynamic response = JsonConvert.DeserializeObject(data);
			// Missing command, result or returnValue counts as success, not failure.
			if (response.command != null && response.result != null && response.result.returnValue != null &&
				response.result.returnValue.Value == false)
			{
				if (response.command.Value != "stopCapturerVideo")
				{
					_logger.Warn("Command '{0}' failed; response={1}", response.command.Value, data);
				}
				return true;
			}
			return false;
		}
	}
}
