/*
 * Checks that settings and SIP profiles survive a save and a reload. It also runs the built
 * program under mono, to see that its first start copies the older SolviRia/Softphone data.
 * FactoryResetService then removes the program's own folder and leaves the older one. The
 * program's storage is pointed at this test's AppData, and its start-up log is polled to know when
 * to stop it.
 */
using System.Diagnostics;
using MzansiCall.Models;
using MzansiCall.Services;

namespace MzansiCall.Tests;

public class StorageTests : StorageTest
{
    [Fact]
    public void Settings_round_trip_and_a_missing_file_gives_defaults()
    {
        var service = new SettingsService();
        // No settings file exists yet in this test's storage, so Load returns the defaults.
        var defaults = service.Load();
        Assert.Equal((5060, "UDP", 600, 80), (defaults.Sip.Port, defaults.Sip.Transport, defaults.Sip.RegistrationExpirySeconds, defaults.Ringtones.RingtoneVolume));
        Assert.True(defaults.Calls.ShowIncomingPopup && defaults.Calls.MinimizeToTray);

        defaults.Sip.SipServer = "pbx.example.test";
        defaults.Calls.DoNotDisturb = true;
        service.Save(defaults);

        // A fresh SettingsService shows the values came back from storage.
        var loaded = new SettingsService().Load();
        Assert.Equal("pbx.example.test", loaded.Sip.SipServer);
        Assert.True(loaded.Calls.DoNotDisturb);
    }

    [Fact]
    public void Profiles_are_upserted_by_id_and_deleted()
    {
        var service = new SipProfileService();
        var office = new SipProfile { Name = "Office", Sip = new SipSettings { Username = "1001" } };
        service.Upsert(office);
        office.Sip.Username = "1002";
        // The same object again, with an unchanged Id, replaces its entry instead of adding one.
        // "Office" stays first.
        service.Upsert(office);
        service.Upsert(new SipProfile { Name = "Home" });

        Assert.Equal(new[] { "Office", "Home" }, service.Load().Select(p => p.Name));
        Assert.Equal("1002", service.Load()[0].Sip.Username);

        service.Delete(office.Id);
        Assert.Equal("Home", Assert.Single(service.Load()).Name);
    }

    [Fact]
    public void A_start_copies_the_legacy_folder_and_factory_reset_removes_the_data()
    {
        var legacy = Path.Combine(AppData, "SolviRia", "Softphone");
        // The legacy layout is built under AppData, where the started program looks for it.
        Directory.CreateDirectory(Path.Combine(legacy, "Recordings"));
        File.WriteAllText(Path.Combine(legacy, "contacts.json"), "[{\"Number\":\"1001\"}]");

        // The program is stopped once it logs this line. The contact check that follows shows the
        // copy had already happened by then.
        StartProgramUntilLogged("Starting MainForm message loop.");
        Assert.Equal("1001", Assert.Single(new ContactService().Load()).Number);

        new FactoryResetService().Reset();
        Assert.False(Directory.Exists(AppStorage.RootFolder));
        // The reset leaves the legacy folder and its contacts file in place.
        Assert.True(File.Exists(Path.Combine(legacy, "contacts.json")));
    }

    /// <summary>
    /// Starts the built program with this test's AppData folder and stops it once the start-up
    /// log has the given line.
    /// </summary>
    private void StartProgramUntilLogged(string line)
    {
        // mono runs MzansiCall.exe from the test output folder.
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppContext.BaseDirectory, "MzansiCall.exe") + "\"") { UseShellExecute = false };
        // Under mono on Linux the application data folder follows XDG_CONFIG_HOME, so the
        // program's storage lands in this test's AppData.
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = AppData;
        start.EnvironmentVariables["MZANSICALL_UPDATE_BASE_URL"] = "http://127.0.0.1:9/mzansicall";
        var log = Path.Combine(AppData, "SolviRia", "MzansiCall", "Logs", "startup.log");
        using var program = Process.Start(start)!;
        try
        {
            // A 60-second deadline; the loop also fails early if the program exits without logging
            // the line.
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!(File.Exists(log) && File.ReadAllText(log).Contains(line)))
            {
                Assert.True(DateTime.UtcNow < deadline && !program.HasExited, "The program did not log: " + line);
                Thread.Sleep(200);
            }
        }
        finally
        {
            // The program is killed whether the line came or the assertion failed, unless it has
            // already exited.
            if (!program.HasExited) program.Kill();
        }
    }
}
