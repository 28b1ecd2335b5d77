/*
 * Records a call to one WAV by capturing two sources at once: the system playback loopback (what
 * the user hears) and the microphone. Each source streams into its own temp WAV inside a fresh
 * GUID-named temp folder. On stop, both captures end and their files are closed. The two files are
 * then mixed into one 16-bit stereo 44.1 kHz file in the Recordings folder, and the temp folder is
 * deleted. _finalPath is kept after stop, so a repeated stop returns the saved file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MzansiCall.Services
{
    public sealed class CallRecordingService : IDisposable
    {
        private WasapiLoopbackCapture? _loopback;
        private WaveInEvent? _microphone;
        private WaveFileWriter? _remoteWriter;
        private WaveFileWriter? _micWriter;
        private string? _tempFolder;
        private string? _remoteTempPath;
        private string? _micTempPath;
        private string? _finalPath;

        public bool IsRecording { get; private set; }
        public string RecordingsFolder => AppStorage.RecordingsFolder;

        /// <summary>
        /// While a recording is running, this starts nothing and returns the current target path.
        /// It returns null if either capture fails to open or start, after releasing whatever was
        /// created.
        /// </summary>
        public Task<string?> StartAsync(string number, string direction)
        {
            if (IsRecording)
            {
                return Task.FromResult(_finalPath);
            }

            AppStorage.EnsureFolders();
            // Keeps only letters, digits, '+', '-' and '_', so "+1 (555) 010-9999" becomes
            // "+1555010-9999". Input with none of these characters becomes "unknown".
            var safeNumber = new string(number.Where(c => char.IsLetterOrDigit(c) || c == '+' || c == '-' || c == '_').ToArray());
            if (string.IsNullOrWhiteSpace(safeNumber)) safeNumber = "unknown";

            // The name is the local time as yyyyMMdd_HHmmss, then the direction, then the cleaned
            // number.
            var stamp = $"{DateTime.Now:yyyyMMdd_HHmmss}_{direction}_{safeNumber}";
            _tempFolder = Path.Combine(Path.GetTempPath(), "MzansiCall", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_tempFolder);
            _remoteTempPath = Path.Combine(_tempFolder, "remote.wav");
            _micTempPath = Path.Combine(_tempFolder, "microphone.wav");
            _finalPath = Path.Combine(AppStorage.RecordingsFolder, stamp + ".wav");

            try
            {
                // Record the ACTUAL PC/remote PC being heard by the user. This is Windows loopback audio.
                _loopback = new WasapiLoopbackCapture();
                _remoteWriter = new WaveFileWriter(_remoteTempPath, _loopback.WaveFormat);
                // The handler uses ?. because DisposeCaptures nulls the writers, so a buffer that
                // arrives after that is dropped instead of being written to a closed file.
                _loopback.DataAvailable += (_, e) => _remoteWriter?.Write(e.Buffer, 0, e.BytesRecorded);

                // Also record the user's microphone, so one WAV can contain both sides of the call.
                _microphone = new WaveInEvent { WaveFormat = new WaveFormat(44100, 1), BufferMilliseconds = 50 };
                _micWriter = new WaveFileWriter(_micTempPath, _microphone.WaveFormat);
                _microphone.DataAvailable += (_, e) => _micWriter?.Write(e.Buffer, 0, e.BytesRecorded);

                _loopback.StartRecording();
                _microphone.StartRecording();
                IsRecording = true;
                return Task.FromResult(_finalPath);
            }
            catch
            {
                DisposeCaptures();
                CleanupTemps();
                IsRecording = false;
                return Task.FromResult<string?>(null);
            }
        }

        public async Task<string?> StopAsync()
        {
            if (!IsRecording)
            {
                return ExistingFinalRecording();
            }

            // The flag is cleared before the delay, so a second StopAsync during the delay takes
            // the not-recording path instead of stopping twice.
            IsRecording = false;
            try { _loopback?.StopRecording(); } catch { }
            try { _microphone?.StopRecording(); } catch { }

            // Give WasapiCapture a beat to flush its final buffers before files are closed.
            await Task.Delay(180);
            // Disposing the writers completes the WAV headers, and the readers in
            // CreateSingleFinalRecording need these closed files.
            DisposeCaptures();

            var saved = CreateSingleFinalRecording();
            CleanupTemps();
            return saved;
        }

        /// <summary>
        /// Returns null when no loopback file exists. If the microphone file is missing or mixing
        /// throws, the loopback file alone is copied, overwriting any partial mixed output.
        /// </summary>
        private string? CreateSingleFinalRecording()
        {
            if (_finalPath is null || _remoteTempPath is null || !File.Exists(_remoteTempPath))
            {
                return null;
            }

            // Best case: one WAV mixing the PC remote party and the agent microphone.
            if (_micTempPath is not null && File.Exists(_micTempPath))
            {
                try
                {
                    using var remote = new AudioFileReader(_remoteTempPath);
                    using var mic = new AudioFileReader(_micTempPath);
                    var remoteProvider = ToStereo44100(remote);
                    var micProvider = ToStereo44100(mic);
                    // Both inputs are first made 44.1 kHz stereo to match the mixer format. With
                    // ReadFully false, the mix ends when every input is exhausted, so it lasts as
                    // long as the longer source. CreateWaveFile16 then writes the float mix as
                    // 16-bit PCM.
                    var mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(44100, 2))
                    {
                        ReadFully = false
                    };
                    mixer.AddMixerInput(remoteProvider);
                    mixer.AddMixerInput(micProvider);
                    WaveFileWriter.CreateWaveFile16(_finalPath, mixer);
                    if (File.Exists(_finalPath)) return _finalPath;
                }
                catch
                {
                    // Fall through to PC-only recording.
                }
            }

            // Fallback: still leave one PC/remote-party WAV in the single recordings folder.
            try
            {
                File.Copy(_remoteTempPath, _finalPath, true);
                return File.Exists(_finalPath) ? _finalPath : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Resamples first, then widens mono to stereo. A 48 kHz stereo loopback is only resampled,
        /// and the 44.1 kHz mono microphone is only doubled to two channels.
        /// </summary>
        private static ISampleProvider ToStereo44100(ISampleProvider source)
        {
            ISampleProvider result = source;
            if (result.WaveFormat.SampleRate != 44100)
            {
                result = new WdlResamplingSampleProvider(result, 44100);
            }
            if (result.WaveFormat.Channels == 1)
            {
                result = new MonoToStereoSampleProvider(result);
            }
            return result;
        }

        private string? ExistingFinalRecording() => _finalPath is not null && File.Exists(_finalPath) ? _finalPath : null;

        /// <summary>
        /// Writers are closed before their captures, and each step has its own try so that one
        /// failure still lets the rest be disposed.
        /// </summary>
        private void DisposeCaptures()
        {
            try { _remoteWriter?.Dispose(); } catch { }
            try { _micWriter?.Dispose(); } catch { }
            try { _loopback?.Dispose(); } catch { }
            try { _microphone?.Dispose(); } catch { }
            _remoteWriter = null;
            _micWriter = null;
            _loopback = null;
            _microphone = null;
        }

        /// <summary>
        /// _finalPath stays set so that ExistingFinalRecording can still find the saved file.
        /// </summary>
        private void CleanupTemps()
        {
            try { if (_tempFolder is not null && Directory.Exists(_tempFolder)) Directory.Delete(_tempFolder, true); } catch { }
            _tempFolder = null;
            _remoteTempPath = null;
            _micTempPath = null;
        }

        /// <summary>
        /// Stops any active capture and discards the temp audio without producing a final file.
        /// </summary>
        public void Dispose()
        {
            try { if (IsRecording) { _loopback?.StopRecording(); _microphone?.StopRecording(); } } catch { }
            DisposeCaptures();
            CleanupTemps();
        }
    }
}
