/*
 * Exposes one Settings object with its storage location and Load and Save operations.
 */
using PeltaNo.Sky.Domain.ValueTypes;

namespace PeltaNo.Sky.Domain.Services
{
	public interface ISettingsRepository
	{
		Settings Settings { get; }

		string SettingsLocation { get; }

		void Load();

		void Save();
	}
}
