// Stand-in for NAudio's AudioFileReader, which lives in the NAudio package that does not restore
// for net48 here. It hands on to NAudio.Core's WAV and AIFF readers and to NLayer for mp3, and
// gives the samples as 32-bit float scaled by Volume.
using NAudio.Wave.SampleProviders;
using NLayer;

namespace NAudio.Wave;

public class AudioFileReader : WaveStream, ISampleProvider
{
    private readonly WaveStream? _fileReader;
    private readonly ISampleProvider? _fileSamples;
    private readonly MpegFile? _mp3;
    private readonly WaveFormat _waveFormat;
    private readonly long _length;
    private long _position;

    public AudioFileReader(string fileName)
    {
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        if (extension == ".mp3")
        {
            _mp3 = new MpegFile(fileName);
            _waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_mp3.SampleRate, _mp3.Channels);
            _length = _mp3.Length;
        }
        else
        {
            _fileReader = extension is ".aiff" or ".aif" ? new AiffFileReader(fileName) : new WaveFileReader(fileName);
            _fileSamples = _fileReader.ToSampleProvider();
            _waveFormat = _fileSamples.WaveFormat;
            // The source length in bytes, counted again as 4-byte float samples.
            _length = _fileReader.Length / (_fileReader.WaveFormat.BitsPerSample / 8) * 4;
        }
    }

    public float Volume { get; set; } = 1f;

    public override WaveFormat WaveFormat => _waveFormat;

    public override long Length => _length;

    public override long Position
    {
        get => _position;
        set
        {
            if (_mp3 is not null) _mp3.Position = value;
            else _fileReader!.Position = value / 4 * (_fileReader.WaveFormat.BitsPerSample / 8);
            _position = value;
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _mp3 is not null ? _mp3.ReadSamples(buffer, offset, count) : _fileSamples!.Read(buffer, offset, count);
        for (var i = offset; i < offset + read; i++)
            buffer[i] *= Volume;
        _position += read * 4L;
        return read;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var samples = new float[count / 4];
        var read = Read(samples, 0, samples.Length);
        Buffer.BlockCopy(samples, 0, buffer, offset, read * 4);
        return read * 4;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _fileReader?.Dispose();
            _mp3?.Dispose();
        }
        base.Dispose(disposing);
    }
}
