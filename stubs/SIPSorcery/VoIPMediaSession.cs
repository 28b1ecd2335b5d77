// Stand-in for SIPSorcery (not the real library): the VoIP media session over the audio device's
// formats, the audio encoder's format list and the extras source that is told which format to send.
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

public class VoIPMediaSession : RTPSession
{
    public VoIPMediaSession(MediaEndPoints mediaEndPoint) : base(mediaEndPoint.AudioFormats.ToList())
    {
    }

    public AudioExtrasSource AudioExtrasSource { get; } = new();
}

public class AudioEncoder
{
    /// <param name="includeLinearFormats">Also offer 16-bit linear PCM (L16) besides G.711.</param>
    public AudioEncoder(bool includeLinearFormats = false)
    {
        SupportedFormats = new List<AudioFormat> { new(0, "PCMU", 8000), new(8, "PCMA", 8000) };
        if (includeLinearFormats) SupportedFormats.Add(new AudioFormat(117, "L16", 8000));
    }

    internal List<AudioFormat> SupportedFormats { get; }
}

/// <summary>The source of the audio sent; no samples flow in the stand-in, it keeps the agreed format.</summary>
public class AudioExtrasSource
{
    internal AudioFormat? SourceFormat { get; private set; }

    public void SetAudioSourceFormat(AudioFormat audioFormat) => SourceFormat = audioFormat;
}
