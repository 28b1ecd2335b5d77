/*
 * Drives the main window and its pages on the shared UI thread, calling private click handlers and
 * reading private controls through the Ui helpers. Each test starts from the empty AppData folder
 * that StorageTest makes, so saved settings or contacts come only from the test itself.
 */
using MzansiCall.Models;
using MzansiCall.Services;
using MzansiCall.Views;

namespace MzansiCall.Tests;

public class WindowTests : StorageTest
{
    // The main window checks for updates when shown: against this machine, where nothing answers.
    public WindowTests() => Environment.SetEnvironmentVariable("MZANSICALL_UPDATE_BASE_URL", "http://127.0.0.1:9");

    [Fact]
    public void The_diagnostics_report_lists_each_validation_error_or_ok() => Ui.Run(() =>
    {
        var settings = new AppSettings();
        // Port 0 lies outside 1 to 65535, so the port message is expected alongside the missing
        // fields.
        settings.Sip.Port = 0;
        using var page = new DiagnosticsPage();
        page.Initialize(settings, new SipService());
        var log = Ui.Field<RichTextBox>(page, "txtLog");

        Ui.Click(page, "btnRun_Click");
        Assert.Contains("Configuration validation errors:", log.Text);
        foreach (var error in new[] { "SIP Server", "Username", "Domain", "Login", "Password" })
            Assert.Contains($"- {error} is required.", log.Text);
        Assert.Contains("- SIP Port must be between 1 and 65535.", log.Text);

        // Assigning a new SipSettings is seen by the next run, so the page reads settings.Sip when
        // Run is clicked; no Port is given, and the report still shows 5060.
        settings.Sip = new SipSettings { SipServer = "127.0.0.1", Username = "1001", Domain = "example.test", Login = "1001", Password = "secret", Transport = "tcp" };
        Ui.Click(page, "btnRun_Click");
        Assert.Contains("Configuration validation: OK", log.Text);
        Assert.Contains("Server: 127.0.0.1:5060", log.Text);
    });

    [Fact]
    public void The_main_window_shows_each_page_and_switches_to_compact_mode() => Ui.Run(() =>
    {
        using var main = new MainForm();
        main.Show();
        // Lets the messages queued by showing the window run before its state is checked.
        Application.DoEvents();
        var host = Ui.Field<Panel>(main, "pnlPageHost");
        Assert.IsType<PhonePage>(Assert.Single(host.Controls.Cast<Control>()));
        var status = Ui.Field<Label>(main, "lblConnection");
        Assert.Equal("●  Offline", status.Text);
        Assert.True(Ui.Field<Control>(main, "pnlHeader").ClientRectangle.Contains(status.Bounds));

        // Each navigation handler leaves exactly one page in the host; the list ends on the phone
        // page.
        foreach (var (handler, page) in new[] { ("btnContacts_Click", typeof(ContactsPage)), ("btnHistory_Click", typeof(CallHistoryPage)), ("btnSettings_Click", typeof(SettingsPage)), ("btnDiagnostics_Click", typeof(DiagnosticsPage)), ("btnPhone_Click", typeof(PhonePage)) })
        {
            Ui.Click(main, handler);
            Assert.IsType(page, Assert.Single(host.Controls.Cast<Control>()));
        }

        // The menu button switches to a compact 500 by 950 client area without the sidebar, and
        // choosing a page brings the sidebar back.
        Ui.Click(main, "btnMenu_Click");
        Assert.Equal(new Size(500, 950), main.ClientSize);
        Assert.False(Ui.Field<Control>(main, "pnlSidebar").Visible);
        Ui.Click(main, "btnContacts_Click");
        Assert.True(Ui.Field<Control>(main, "pnlSidebar").Visible);
        Assert.IsType<ContactsPage>(Assert.Single(host.Controls.Cast<Control>()));

        // What minimizing does; Xvfb has no window manager to minimize a window.
        typeof(MainForm).GetMethod("MinimizeToTray", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(main, new object[] { false });
        Assert.False(main.Visible);
        Assert.True(Ui.Field<NotifyIcon>(main, "notifyIcon").Visible);
        Ui.Click(main, "trayOpen_Click");
        Assert.True(main.Visible);
        Ui.Click(main, "trayExit_Click");
        // The window closes once SIP is disconnected.
        Ui.Pump(() => main.IsDisposed);
    });

    [Fact]
    public void Calling_a_contact_fills_the_dial_pad() => Ui.Run(() =>
    {
        // Saved before MainForm is built, so the contacts page finds this single entry at index 0.
        new ContactService().Save(new[] { new ContactEntry { Name = "Sipho", Number = "2002" } });
        using var main = new MainForm();
        Ui.Click(main, "btnContacts_Click");
        var contacts = Ui.Field<ContactsPage>(main, "_contactsPage");

        Ui.Field<ListBox>(contacts, "lstContacts").SelectedIndex = 0;
        Ui.Click(contacts, "btnCall_Click");

        Assert.IsType<PhonePage>(Assert.Single(Ui.Field<Panel>(main, "pnlPageHost").Controls.Cast<Control>()));
        // Calling a contact switches back to the phone page and puts the number on its dial pad.
        Assert.Equal("2002", Ui.Field<Label>(Ui.Field<PhonePage>(main, "_phonePage"), "lblNumber").Text);
    });
}
