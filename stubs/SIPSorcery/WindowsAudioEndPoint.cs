// Stand-in for the Windows audio device behind SIPSorceryMedia.Windows: plain, no sound. It keeps
// only whether it is running, paused or closed.
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Windows;

public class WindowsAudioEndPoint
{
    private readonly AudioEncoder _audioEncoder;

    public WindowsAudioEndPoint(AudioEncoder audioEncoder) => _audioEncoder = audioEncoder;

    internal bool IsPaused { get; private set; }
    internal bool IsClosed { get; private set; }

    public Task PauseAudio()
    {
        IsPaused = true;
        return Task.CompletedTask;
    }

    public Task ResumeAudio()
    {
        IsPaused = false;
        return Task.CompletedTask;
    }

    public Task CloseAudio()
    {
        IsClosed = true;
        return Task.CompletedTask;
    }

    public MediaEndPoints ToMediaEndPoints() => new() { AudioFormats = _audioEncoder.SupportedFormats };
}
