// Stand-ins for NAudio's WaveInEvent (the Windows microphone, winmm.dll) and
// WasapiLoopbackCapture (the Windows output mix, WASAPI), sound devices this machine does not
// have. Both raise DataAvailable with silent buffers in real time in their WaveFormat.
namespace NAudio.Wave;

public abstract class SilentCapture : IDisposable
{
    private Thread? _thread;
    private volatile bool _stopRequested;

    public virtual WaveFormat WaveFormat { get; set; } = new(8000, 16, 1);

    public int BufferMilliseconds { get; set; } = 100;

    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public void StartRecording()
    {
        if (_thread is not null) throw new InvalidOperationException("Already recording");
        _stopRequested = false;
        _thread = new Thread(CaptureThread) { IsBackground = true, Name = GetType().Name };
        _thread.Start();
    }

    public void StopRecording()
    {
        _stopRequested = true;
        if (_thread is not null && _thread != Thread.CurrentThread) _thread.Join();
        _thread = null;
    }

    private void CaptureThread()
    {
        var format = WaveFormat;
        var bytesPerBuffer = Math.Max(format.BlockAlign, format.AverageBytesPerSecond * BufferMilliseconds / 1000 / format.BlockAlign * format.BlockAlign);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        long captured = 0;
        while (!_stopRequested)
        {
            var due = TimeSpan.FromSeconds((double)(captured + bytesPerBuffer) / format.AverageBytesPerSecond) - clock.Elapsed;
            if (due > TimeSpan.Zero) Thread.Sleep(due);
            captured += bytesPerBuffer;
            DataAvailable?.Invoke(this, new WaveInEventArgs(new byte[bytesPerBuffer], bytesPerBuffer));
        }
    }

    public void Dispose() => StopRecording();
}

public class WaveInEvent : SilentCapture
{
}

public class WasapiLoopbackCapture : SilentCapture
{
    /// <summary>
    /// The usual shared-mode output mix: 48 kHz stereo 32-bit float.
    /// </summary>
    public override WaveFormat WaveFormat { get; set; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
}
