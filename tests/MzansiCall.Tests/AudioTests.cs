/*
 * Exercises the two audio services on real files. RingtoneService plays a short WAV and reports
 * when it stops, and it throws on a file that does not exist. CallRecordingService writes one
 * recording into the recordings folder, and the test checks its name, format and length.
 */
using MzansiCall.Services;
using NAudio.Wave;

namespace MzansiCall.Tests;

public class AudioTests : StorageTest
{
    [Fact]
    public void A_ringtone_preview_plays_to_its_end_and_a_missing_file_throws()
    {
        // The clip lasts 0.3 s, so the one-second sleep below leaves plenty of time for playback
        // to end and IsPlaying to turn false.
        var path = SilentWav(0.3);
        using var ringtone = new RingtoneService();

        ringtone.Play(path, 80);
        Assert.True(ringtone.IsPlaying);
        Thread.Sleep(1000);
        Assert.False(ringtone.IsPlaying);

        // A path under this test's AppData that nothing created.
        Assert.Throws<FileNotFoundException>(() => ringtone.Play(Path.Combine(AppData, "none.wav"), 80));
    }

    [Fact]
    public async Task A_call_recording_gives_one_44k_stereo_16_bit_wav_in_recordings()
    {
        using var recorder = new CallRecordingService();
        var started = await recorder.StartAsync("+27 (11) 555", "Outgoing");
        Assert.True(recorder.IsRecording);
        await Task.Delay(600);
        var saved = await recorder.StopAsync();

        Assert.Equal(started, saved);
        // The number "+27 (11) 555" shows up in the file name as "+2711555": the spaces and
        // brackets are dropped and the plus is kept.
        Assert.EndsWith("_Outgoing_+2711555.wav", saved);
        Assert.Equal(saved, Assert.Single(Directory.GetFiles(AppStorage.RecordingsFolder)));
        using var reader = new WaveFileReader(saved);
        Assert.Equal((44100, 2, 16), (reader.WaveFormat.SampleRate, reader.WaveFormat.Channels, reader.WaveFormat.BitsPerSample));
        // About 600 ms was recorded, so a bound of 300 ms leaves room for start-up delay.
        Assert.True(reader.TotalTime > TimeSpan.FromMilliseconds(300));
    }
}
