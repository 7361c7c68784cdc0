/*
 * Plays three WAV tones that are loaded at construction from a Sounds folder beside the entry
 * assembly, with at most one playing at a time. It also asks the cloud service to run a speaker
 * test on a named device. Play always stops the current player before starting the requested one,
 * and Stop and Dispose clear it.
 */
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Reflection;
using PeltaNo.Sky.Data.Seldetix;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;

namespace PeltaNo.Sky.Data.Sounds
{
    public class SoundPlayer : ISoundPlayer
    {
        private readonly CloudService cloudService;
        private readonly string soundsFolder;
        private readonly Dictionary<Sound, System.Media.SoundPlayer> dict;
        /// <summary>
        /// The player last started by Play; it is null when nothing has been started or after Stop.
        /// </summary>
        private System.Media.SoundPlayer current;

        public SoundPlayer(CloudService cloudService)
        {
            this.cloudService = cloudService;

            // The folder is resolved from the entry assembly's location, not the working
            // directory.
            soundsFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Sounds");
            dict = new Dictionary<Sound, System.Media.SoundPlayer>();
            AddToDictionary(Sound.Dialtone, "dtmf-dial.wav");
            AddToDictionary(Sound.Busy, "dtmf-busy.wav");
            AddToDictionary(Sound.Ringing, "dtmf-ring.wav");
        }

        public void Play(Sound sound, bool loop)
        {
            Stop();
            // The dictionary indexer throws KeyNotFoundException for any Sound other than the
            // three added in the constructor.
            current = dict[sound];
            if (loop)
            {
                current.PlayLooping();
            }
            else
            {
                current.Play();
            }
        }

        public void Stop()
        {
            if (current != null)
            {
                current.Stop();
                current = null;
            }
        }

        /// <summary>
        /// Nothing is played locally; the command carries the device id and the resource path
        /// exactly as written here.
        /// </summary>
        public void SpeakerTest(string deviceId)
        {
            var command = new Command("startAudioPlayback");
            command.AddParameter("device", deviceId);
            command.AddParameter("resource", "\\Sounds\\SpeakersTest.wav");
            this.cloudService.SendCommand(command);
        }

        public void Dispose()
        {
            Stop();
        }

        private void AddToDictionary(Sound sound, string fileName)
        {
            var sp = new System.Media.SoundPlayer();
            sp.SoundLocation = Path.Combine(soundsFolder, fileName);
            // Load reads the file synchronously, so a missing or unreadable WAV fails at
            // construction rather than at first Play.
            sp.Load();
            dict[sound] = sp;
        }
    }
}
