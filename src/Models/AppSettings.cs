/*
 * Settings are plain data with no logic of their own: AppSettings nests one instance of each
 * section class, and every text field starts empty rather than null.
 */
namespace MzansiCall.Models;

/// <summary>
/// Everything the settings page edits, saved as one settings.json.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Each section is created along with its owner, so a freshly built AppSettings has all seven
    /// sections non-null.
    /// </summary>
    public SipSettings Sip { get; set; } = new();
    public AudioSettings Audio { get; set; } = new();
    public RingtoneSettings Ringtones { get; set; } = new();
    public CallSettings Calls { get; set; } = new();
    public NetworkSettings Network { get; set; } = new();
    public StartupSettings Startup { get; set; } = new();
    public AppearanceSettings Appearance { get; set; } = new();
}

public sealed class AudioSettings
{
    public string InputDevice { get; set; } = "";
    public string OutputDevice { get; set; } = "";
    public string RingDevice { get; set; } = "";
    public bool EchoCancellation { get; set; }
    public bool NoiseSuppression { get; set; }
    public bool AutomaticGainControl { get; set; }
}

public sealed class RingtoneSettings
{
    public string IncomingRingtonePath { get; set; } = "";
    public string RingbackTonePath { get; set; } = "";
    /// <summary>
    /// Starts at 80, and nothing in these classes bounds the value.
    /// </summary>
    public int RingtoneVolume { get; set; } = 80;
}

public sealed class CallSettings
{
    public bool AutoAnswer { get; set; }
    /// <summary>
    /// With no initializer, a new instance starts with a zero-second delay.
    /// </summary>
    public int AutoAnswerDelaySeconds { get; set; }
    public bool DoNotDisturb { get; set; }
    /// <summary>
    /// This and MinimizeToTray start on, and every other switch in this file starts off.
    /// </summary>
    public bool ShowIncomingPopup { get; set; } = true;
    public bool MinimizeToTray { get; set; } = true;
    public bool RecordCalls { get; set; }
    public string RecordingFolder { get; set; } = "";
}

public sealed class NetworkSettings
{
    public string StunServer { get; set; } = "";
    public string TurnServer { get; set; } = "";
    public bool UseIce { get; set; }
    public bool KeepAlive { get; set; }
}

public sealed class StartupSettings
{
    public bool StartWithWindows { get; set; }
    public bool StartMinimized { get; set; }
}

public sealed class AppearanceSettings
{
    public string Theme { get; set; } = "";
    public string Accent { get; set; } = "";
}
