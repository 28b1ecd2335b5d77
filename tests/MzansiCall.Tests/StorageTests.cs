using MzansiCall.Models;
using MzansiCall.Services;

namespace MzansiCall.Tests;

public class StorageTests : StorageTest
{
    [Fact]
    public void Settings_round_trip_and_a_missing_file_gives_defaults()
    {
        var service = new SettingsService();
        var defaults = service.Load();
        Assert.Equal((5060, "UDP", 600, 80), (defaults.Sip.Port, defaults.Sip.Transport, defaults.Sip.RegistrationExpirySeconds, defaults.Ringtones.RingtoneVolume));
        Assert.True(defaults.Calls.ShowIncomingPopup && defaults.Calls.MinimizeToTray);

        defaults.Sip.SipServer = "pbx.example.test";
        defaults.Calls.DoNotDisturb = true;
        service.Save(defaults);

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
        service.Upsert(office);
        service.Upsert(new SipProfile { Name = "Home" });

        Assert.Equal(new[] { "Office", "Home" }, service.Load().Select(p => p.Name));
        Assert.Equal("1002", service.Load()[0].Sip.Username);

        service.Delete(office.Id);
        Assert.Equal("Home", Assert.Single(service.Load()).Name);
    }

    [Fact]
    public void Factory_reset_removes_the_data_and_the_legacy_folder_is_copied_back()
    {
        var legacy = Path.Combine(AppData, "SolviRia", "Softphone");
        Directory.CreateDirectory(Path.Combine(legacy, "Recordings"));
        File.WriteAllText(Path.Combine(legacy, "contacts.json"), "[{\"Number\":\"1001\"}]");

        AppStorage.EnsureFolders();
        Assert.Equal("1001", Assert.Single(new ContactService().Load()).Number);

        new FactoryResetService().Reset();
        Assert.False(Directory.Exists(AppStorage.RootFolder));
        Assert.True(File.Exists(Path.Combine(legacy, "contacts.json")));
    }
}
