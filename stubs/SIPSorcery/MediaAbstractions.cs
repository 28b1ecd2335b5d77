// Stand-in for SIPSorcery (not the real library): the media abstractions shared by the audio
// device and the media session.
namespace SIPSorceryMedia.Abstractions;

public class AudioFormat
{
    public AudioFormat(int formatID, string formatName, int clockRate)
    {
        FormatID = formatID;
        FormatName = formatName;
        ClockRate = clockRate;
    }

    /// <summary>The RTP payload type.</summary>
    public int FormatID { get; }
    public string FormatName { get; }
    public int ClockRate { get; }

    public override string ToString() => $"{FormatName}/{ClockRate} ({FormatID})";
}

/// <summary>What an audio device offers a media session: the formats it can send and receive.</summary>
public class MediaEndPoints
{
    internal IReadOnlyList<AudioFormat> AudioFormats { get; set; } = Array.Empty<AudioFormat>();
}
