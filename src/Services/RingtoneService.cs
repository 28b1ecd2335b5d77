/*
 * Plays one ringtone file at a time through WaveOut. Each Play tears down the previous playback
 * first, and Stop releases the player and reader so IsPlaying turns false.
 */
using System;
using System.IO;
using NAudio.Wave;

namespace MzansiCall.Services
{
    public sealed class RingtoneService : IDisposable
    {
        private WaveOut? _output;
        private AudioFileReader? _reader;

        public bool IsPlaying => _output?.PlaybackState == PlaybackState.Playing;

        /// <summary>
        /// Volume is clamped to 0–100 and scaled to 0–1, so 150 becomes 1.0 and 35 becomes 0.35. A
        /// blank or missing path throws FileNotFoundException after any earlier tone has been
        /// stopped.
        /// </summary>
        public void Play(string path, int volume)
        {
            Stop();

            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                throw new FileNotFoundException("Choose a valid ringtone file first.", path);
            }

            _reader = new AudioFileReader(path)
            {
                Volume = Math.Clamp(volume, 0, 100) / 100f
            };

            _output = new WaveOut();
            _output.Init(_reader);
            _output.Play();
        }

        public void Stop()
        {
            try
            {
                _output?.Stop();
            }
            catch
            {
                // Ringtones are disposable notification audio, not the call audio.
            }

            // Nulling afterward makes repeated Stop calls no-ops.
            _output?.Dispose();
            _reader?.Dispose();
            _output = null;
            _reader = null;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
