/*
 * Wraps a WaveStream so that reads restart from the beginning when the data runs out, as long as
 * looping is enabled. Format, length and position pass straight through to the wrapped stream.
 * Read keeps the requested count filled by rewinding the source each time it returns zero bytes.
 */
using NAudio.Wave;

namespace PeltaNo.Sky.Data.Sounds
{
    public class LoopStream : WaveStream
    {
        private readonly WaveStream sourceStream;

        public LoopStream(WaveStream sourceStream, bool enableLooping)
        {
            this.sourceStream = sourceStream;
            // EnableLooping is checked on every read, so turning it off mid-playback lets the
            // stream end at the next end of data.
            this.EnableLooping = enableLooping;
        }

        public bool EnableLooping { get; set; }

        public override WaveFormat WaveFormat
        {
            get { return sourceStream.WaveFormat; }
        }

        public override long Length
        {
            get { return sourceStream.Length; }
        }

        public override long Position
        {
            get
            {
                return sourceStream.Position;
            }
            set
            {
                sourceStream.Position = value;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int totalBytesRead = 0;
            while (totalBytesRead < count)
            {
                int bytesRead = sourceStream.Read(buffer, offset + totalBytesRead, count - totalBytesRead);
                if (bytesRead == 0)
                {
                    // A zero read while already at position 0 means the source is empty or could
                    // not rewind, so we stop instead of spinning. Read then returns fewer bytes
                    // than count. For example, with count 1000 and 300 bytes left, it reads 300,
                    // gets 0, rewinds, then reads 700.
                    if (sourceStream.Position == 0 || !EnableLooping)
                    {
                        break;
                    }

                    sourceStream.Position = 0;
                }

                totalBytesRead += bytesRead;
            }

            return totalBytesRead;
        }
    }
}
