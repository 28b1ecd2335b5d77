/*
 * Drives whole calls through PhonePage, CallHistoryPage and MainForm against a sipp process.
 * Private controls and fields are read by name, and private handlers are invoked. Each test builds
 * or saves settings from sipp's account and waits on window state with Pump. It then checks the
 * one finished record that CallHistoryService loads and the SIP messages sipp logged.
 */
using System.Reflection;
using MzansiCall.Models;
using MzansiCall.Services;
using MzansiCall.Views;
using static MzansiCall.Tests.Ui;

namespace MzansiCall.Tests;

/// <summary>
/// Calls through the pages and the main window as the program joins them, against sipp.
/// </summary>
public class CallFlowTests : StorageTest
{
    /// <summary>
    /// Each test in this class gets this update base URL, port 9 on the loopback, through the
    /// process environment, before it builds any window.
    /// </summary>
    public CallFlowTests() => Environment.SetEnvironmentVariable("MZANSICALL_UPDATE_BASE_URL", "http://127.0.0.1:9");

    /// <summary>
    /// Saves settings that register on start-up with sipp's account, as a user would.
    /// </summary>
    private static void SaveStartupAccount(Sipp sipp, Action<AppSettings>? configure = null)
    {
        // Account() carries sipp's port and transport and the 1001/secret credentials the
        // scenarios expect. RegisterOnStartup lets MainForm register as soon as it is shown.
        var settings = new AppSettings { Sip = sipp.Account() };
        settings.Sip.RegisterOnStartup = true;
        // The optional hook switches on DND, auto answer or a ringtone before the file is written,
        // so the window built afterwards starts with them.
        configure?.Invoke(settings);
        new SettingsService().Save(settings);
    }

    /// <summary>
    /// Returns null while no call has ended. SingleOrDefault fails the test if more than one record
    /// has ended, so each flow must leave exactly one finished call.
    /// </summary>
    private static CallRecord? EndedCall() => new CallHistoryService().Load().SingleOrDefault(r => r.EndedAt.HasValue);

    /// <summary>
    /// Waits until the phone page shows the answered call connected and then for its end. sipp
    /// got the 200 OK once: its ACK came, so it was not repeated.
    /// </summary>
    private static CallRecord AnsweredCallEnds(MainForm main, Sipp sipp)
    {
        var phone = Ui.Field<PhonePage>(main, "_phonePage");
        Pump(() => Ui.Field<Label>(phone, "lblIncomingMessage").Text == "Call connected");
        Pump(() => EndedCall() is not null);
        Assert.Equal(1, sipp.Messages("SIP/2.0 200 OK", "CSeq: 1 INVITE"));
        var record = EndedCall()!;
        // 3000 is the number the ringer.xml scenario calls from.
        Assert.Equal(("Incoming", "3000", "Completed"), (record.Direction, record.Number, record.Status));
        return record;
    }

    [Fact]
    public void A_call_dialled_on_the_phone_page_is_recorded_and_logged_with_its_recording() => Ui.Run(() =>
    {
        using var sipp = new Sipp("registrar.xml");
        var settings = new AppSettings { Sip = sipp.Account() };
        // With RecordCalls on, the page starts a recording when the call connects, which the
        // "Recording" text of btnRecord shows below.
        settings.Calls.RecordCalls = true;
        using var sip = new SipService();
        using var history = new CallHistoryPage();
        using var page = new PhonePage();
        // The history page is handed to the phone page so the call gets logged; CallHistoryService
        // then reads that saved record back.
        page.Initialize(settings, sip, new SettingsService(), new RingtoneService(), history);
        var registering = sip.RegisterAsync(settings.Sip);
        // Registration is finished first, because the page refuses to call while unregistered, as
        // PhoneTests shows.
        Wait(registering);
        Assert.True(registering.Result);

        page.SetDialNumber("2000");
        // PlaceCallAsync is non-public, so it is reached through reflection. Waiting on its Task
        // means the INVITE exchange is over before IsCallActive is checked.
        Wait((Task)typeof(PhonePage).GetMethod("PlaceCallAsync", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(page, null)!);
        Assert.True(sip.IsCallActive);
        Assert.Equal("Recording", Ui.Field<Control>(page, "btnRecord").Text);

        // Gives the recording some audio before the hangup.
        Thread.Sleep(300);
        Ui.Click(page, "btnHangup_Click");
        Pump(() => EndedCall() is not null);

        var record = EndedCall()!;
        Assert.Equal(("Outgoing", "2000", "Completed"), (record.Direction, record.Number, record.Status));
        // The only file in the recordings folder must be the one the record points to.
        Assert.Equal(record.RecordingPath, Assert.Single(Directory.GetFiles(AppStorage.RecordingsFolder)));
        // The hangup must reach sipp as a BYE request.
        Wait(sipp.SawAsync("BYE sip:"));
    });

    [Fact]
    public void The_main_window_registers_on_startup_and_an_answered_incoming_call_is_logged() => Ui.Run(() =>
    {
        // ringer.xml takes the registration and then calls the account from 3000.
        using var sipp = new Sipp("ringer.xml");
        SaveStartupAccount(sipp);

        using var main = new MainForm();
        // The Yes answer is queued before Show, so it is ready for the dialog the incoming call
        // raises. That answer is what picks up this call.
        Ui.AnswerNextDialog(DialogResult.Yes);
        main.Show();
        // The status label must match exactly, bullet and two spaces included.
        Pump(() => Ui.Field<Label>(main, "lblConnection").Text == "●  Registered");
        var diagnostics = Ui.Field<DiagnosticsPage>(main, "_diagnosticsPage");
        Pump(() => Ui.Field<RichTextBox>(diagnostics, "txtLog").Text.Contains("Registered successfully as 1001@127.0.0.1."));
        Assert.NotNull(AnsweredCallEnds(main, sipp).AnsweredAt);
        // While the call is up, the scenario's second INVITE is refused with 486.
        Wait(sipp.SawAsync("SIP/2.0 486 Busy"));
    });

    [Fact]
    public void Closing_the_window_disconnects_sip_before_it_closes() => Ui.Run(() =>
    {
        using var sipp = new Sipp("registrar.xml");
        SaveStartupAccount(sipp);
        using var main = new MainForm();
        main.Show();
        Pump(() => Ui.Field<Label>(main, "lblConnection").Text == "●  Registered");
        var sip = Ui.Field<SipService>(main, "_sipService");
        // A sentinel string tells "handler never ran" apart from a null field. If FormClosed never
        // fires, the null check below fails on the string.
        object? transportAtClose = "not closed";
        // Reads the SipService transport at the moment FormClosed fires. A null there shows SIP
        // was torn down before the form finished closing.
        main.FormClosed += (_, _) => transportAtClose = Ui.Field<object?>(sip, "_sipTransport");

        main.Close();
        Pump(() => main.IsDisposed);

        Assert.Null(transportAtClose);
        // The unregister, a REGISTER with Expires: 0, must appear twice in sipp's log.
        Wait(sipp.SawAsync("Expires: 0", times: 2));
    });

    [Fact]
    public void Do_not_disturb_rejects_an_incoming_call_and_logs_it() => Ui.Run(() =>
    {
        using var sipp = new Sipp("ringer.xml");
        // DND is saved on, so the program turns the call away with no dialog answered.
        SaveStartupAccount(sipp, settings => settings.Calls.DoNotDisturb = true);

        using var main = new MainForm();
        main.Show();
        Pump(() => EndedCall() is not null);

        // The status records the reason for the rejection.
        Assert.Equal(("Incoming", "Rejected (DND)"), (EndedCall()!.Direction, EndedCall()!.Status));
        Wait(sipp.SawAsync("SIP/2.0 486 Busy"));
    });

    [Fact]
    public void Auto_answer_rings_the_ringtone_through_its_delay_then_answers() => Ui.Run(() =>
    {
        using var sipp = new Sipp("ringer.xml");
        SaveStartupAccount(sipp, settings =>
        {
            settings.Calls.AutoAnswer = true;
            settings.Calls.AutoAnswerDelaySeconds = 1;
            // The five-second silent ringtone would still be playing when the one-second delay
            // runs out, unless answering stops it.
            settings.Ringtones.IncomingRingtonePath = SilentWav(5);
        });

        using var main = new MainForm();
        main.Show();
        var sip = Ui.Field<SipService>(main, "_sipService");
        var ringing = Ui.Field<RingtoneService>(main, "_ringtoneService");
        Pump(() => ringing.IsPlaying);
        // During the delay the ringtone plays and no call is active yet.
        Assert.False(sip.IsCallActive);
        Pump(() => sip.IsCallActive);
        // Answering must stop the ringtone.
        Assert.False(ringing.IsPlaying);

        var record = AnsweredCallEnds(main, sipp);
        // The gap from StartedAt to AnsweredAt covers the auto-answer delay, so it is at least one
        // second.
        Assert.True(record.AnsweredAt - record.StartedAt >= TimeSpan.FromSeconds(1));
    });

    [Fact]
    public void Answering_by_hand_during_the_auto_answer_delay_keeps_the_call() => Ui.Run(() =>
    {
        using var sipp = new Sipp("ringer.xml");
        SaveStartupAccount(sipp, settings =>
        {
            settings.Calls.AutoAnswer = true;
            settings.Calls.AutoAnswerDelaySeconds = 1;
        });

        using var main = new MainForm();
        main.Show();
        var phone = Ui.Field<PhonePage>(main, "_phonePage");
        // Once the call is offered the incoming number label reads 3000. The click lands inside
        // the one-second auto-answer delay.
        Pump(() => Ui.Field<Label>(phone, "lblIncomingNumber").Text == "3000");
        Ui.Click(phone, "btnAnswer_Click");

        // The single 200 OK checked in AnsweredCallEnds shows the timer did not answer the call a
        // second time.
        AnsweredCallEnds(main, sipp);
    });
}
