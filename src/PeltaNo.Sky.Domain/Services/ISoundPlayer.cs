/*
 * Plays a Sound once or looped, stops it, and tests a speaker by device id.
 */
using PeltaNo.Sky.Domain.ValueTypes;

namespace PeltaNo.Sky.Domain.Services
{
	public interface ISoundPlayer
	{
		void Play(Sound sound, bool loop);

		void Stop();

		void SpeakerTest(string deviceId);
	}
}
