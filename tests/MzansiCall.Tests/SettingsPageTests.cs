/*
 * Fills SettingsPage's controls and saves them, then checks what SettingsService loads. It then
 * takes one SIP profile through save, load and delete. Each dialog the page raises is answered
 * ahead of time.
 */
using Guna.UI2.WinForms;
using MzansiCall.Models;
using MzansiCall.Services;
using MzansiCall.Views;

namespace MzansiCall.Tests;

public class SettingsPageTests : StorageTest
{
    [Fact]
    public void Settings_are_saved_from_the_page_and_profiles_are_saved_loaded_and_deleted() => Ui.Run(() =>
    {
        var settings = new AppSettings();
        using var page = new SettingsPage();
        page.Initialize(settings, new SettingsService(), new RingtoneService());
        var saved = false;
        page.SettingsSaved += (_, _) => saved = true;
        var server = Ui.Field<Guna2TextBox>(page, "txtSipServer");
        var profiles = Ui.Field<Guna2ComboBox>(page, "cmbProfiles");

        Ui.Field<Guna2TextBox>(page, "txtAccountName").Text = "Office";
        // The spaces around the server address must be trimmed on save.
        server.Text = " 127.0.0.1 ";
        Ui.Field<Guna2ComboBox>(page, "cmbTransport").SelectedItem = "TCP";
        Ui.Field<Guna2CheckBox>(page, "chkRecordCalls").Checked = true;
        Ui.AnswerNextDialog(DialogResult.OK);
        Ui.Click(page, "btnSaveSettings_Click");

        var loaded = new SettingsService().Load();
        Assert.True(saved);
        // The port was never touched on the page, so it keeps the 5060 default.
        Assert.Equal(("127.0.0.1", "TCP", 5060), (loaded.Sip.SipServer, loaded.Sip.Transport, loaded.Sip.Port));
        Assert.True(loaded.Calls.RecordCalls);
        // Turning recording on fills in the recordings folder as its location.
        Assert.Equal(AppStorage.RecordingsFolder, loaded.Calls.RecordingFolder);

        // The name dialog suggests the account name; OK saves the profile under it.
        Ui.AnswerNextDialog(DialogResult.OK);
        Ui.Click(page, "btnSaveProfile_Click");
        Assert.Equal("Office", Assert.Single(new SipProfileService().Load()).Name);
        Assert.Equal("Office", profiles.SelectedItem);

        server.Text = "";
        Ui.Click(page, "btnLoadProfile_Click");
        Assert.Equal("127.0.0.1", server.Text);

        // Delete asks for confirmation. Both storage and the profile combo box lose the entry.
        Ui.AnswerNextDialog(DialogResult.Yes);
        Ui.Click(page, "btnDeleteProfile_Click");
        Assert.Empty(new SipProfileService().Load());
        Assert.Empty(profiles.Items);
    });
}
