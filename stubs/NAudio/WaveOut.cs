// Stand-in for NAudio's WaveOut, the Windows sound output device (winmm.dll), which this machine
// does not have. It pulls the provider at the real-time rate on its own thread and drops the
// samples, so playback lasts as long as the sound and then turns Stopped.
namespace NAudio.Wave;

public class WaveOut : IDisposable
{
    private IWaveProvider? _source;
    private Thread? _thread;
    private volatile bool _stopRequested;

    public PlaybackState PlaybackState { get; private set; } = PlaybackState.Stopped;

    public void Init(IWaveProvider waveProvider) => _source = waveProvider;

    public void Play()
    {
        if (_source is null) throw new InvalidOperationException("Must call Init first");
        if (PlaybackState == PlaybackState.Playing) return;
        _stopRequested = false;
        PlaybackState = PlaybackState.Playing;
        _thread = new Thread(PlaybackThread) { IsBackground = true, Name = "WaveOut" };
        _thread.Start();
    }

    public void Stop()
    {
        _stopRequested = true;
        if (_thread is not null && _thread != Thread.CurrentThread) _thread.Join();
        _thread = null;
        PlaybackState = PlaybackState.Stopped;
    }

    private void PlaybackThread()
    {
        var format = _source!.WaveFormat;
        // 100 ms buffers, whole frames only.
        var buffer = new byte[Math.Max(format.BlockAlign, format.AverageBytesPerSecond / 10 / format.BlockAlign * format.BlockAlign)];
        var clock = System.Diagnostics.Stopwatch.StartNew();
        long played = 0;
        while (!_stopRequested)
        {
            var read = _source.Read(buffer, 0, buffer.Length);
            if (read <= 0) break;
            played += read;
            var due = TimeSpan.FromSeconds((double)played / format.AverageBytesPerSecond) - clock.Elapsed;
            if (due > TimeSpan.Zero) Thread.Sleep(due);
        }
        PlaybackState = PlaybackState.Stopped;
    }

    public void Dispose() => Stop();
}
