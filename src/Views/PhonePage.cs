/*
 * Runs a softphone screen (dial pad, call buttons and incoming-call card) on top of a SIP service,
 * and logs each call to a history page. Initialize must run first: it stores the services and
 * subscribes to SIP events, and until then most handlers return early because the service fields
 * are null. One call at a time is tracked in the _active fields. BeginActiveCall opens a history
 * entry, a successful answer or dial marks it answered, and FinalizeActiveCallAsync, or the reject
 * and failure paths, close it and reset the state. Recording can start once a call connects, and
 * its file path is passed to history when the call is finalised. Buttons and keyboard keys feed
 * the same digit, dial and hangup paths.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Guna.UI2.WinForms;
using MzansiCall.Services;
using MzansiCall.Models;
using MzansiCall.UI;

namespace MzansiCall.Views;

public class PhonePage : UserControl
{
    /// <summary>
    /// Null until Initialize runs (default! only silences the compiler), which is why handlers
    /// check for null.
    /// </summary>
    private AppSettings _settings = default!;
    private SipService _sipService = default!;
    private SettingsService _settingsService = default!;
    private RingtoneService _ringtoneService = default!;
    /// <summary>
    /// Created here rather than passed to Initialize, so its IsRecording flag is the page's own
    /// record of whether a recording is running.
    /// </summary>
    private readonly CallRecordingService _recordingService = new();
    /// <summary>
    /// May be null. Every use goes through ?., and BeginActiveCall then leaves _activeCallId null,
    /// so without a history page calls are not tracked, not finalised and not recorded.
    /// </summary>
    private CallHistoryPage? _historyPage;
    /// <summary>
    /// A non-null value means a call is being tracked. It blocks a second BeginActiveCall and is
    /// the condition for FinalizeActiveCallAsync to do anything.
    /// </summary>
    private Guid? _activeCallId;
    /// <summary>
    /// Either "Incoming" or "Outgoing". FinalizeActiveCallAsync compares it to choose between
    /// Missed and Failed for a call that was never answered.
    /// </summary>
    private string _activeDirection = "";
    private string _activeNumber = "";
    private bool _activeCallAnswered;
    /// <summary>
    /// Keeps the path from a manual stop so finalisation can still report the file after recording
    /// has ended. Reset by both BeginActiveCall and ClearActiveCall.
    /// </summary>
    private string _stoppedRecordingPath = "";
    /// <summary>
    /// Buffer behind lblNumber. Digits are appended here only while no call is active.
    /// </summary>
    private string _dialled = "";

    public PhonePage()
    {
        InitializeComponent();
        // Making the control selectable and focusing it on mouse down and on load keeps keyboard
        // input routed to ProcessCmdKey.
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
        MouseDown += (_, _) => Focus();
        Load += (_, _) => Focus();
    }

    public void Initialize(AppSettings settings, SipService sipService, SettingsService settingsService, RingtoneService ringtoneService, CallHistoryPage? historyPage)
    {
        _settings = settings;
        _sipService = sipService;
        _settingsService = settingsService;
        _ringtoneService = ringtoneService;
        _historyPage = historyPage;

        RefreshSettings();

        // Each handler goes through Ui, so events raised on a SIP thread update the controls on
        // the UI thread.
        _sipService.StatusChanged += (_, message) => Ui(() => lblCallHint.Text = message);
        _sipService.CallStateChanged += (_, message) => Ui(() =>
        {
            lblCallHint.Text = message;
            UpdateCallControls();
        });
        _sipService.RegistrationChanged += (_, registered) => Ui(() => UpdateRegistrationUi(registered));
        // Uses the async Ui overload so finalisation can await the recording stop. Buttons are
        // refreshed only after the history entry is closed.
        _sipService.CallEnded += (_, _) => Ui(async () =>
        {
            _ringtoneService?.Stop();
            HideIncomingCall();
            await FinalizeActiveCallAsync();
            UpdateCallControls();
        });

        // Events report only changes, so the controls are synced once here with the service's
        // current state.
        UpdateRegistrationUi(_sipService.IsRegistered);
        UpdateCallControls();
        UpdateDndUi();
        UpdateDialDisplay();
        HideIncomingCall();
    }

    /// <summary>
    /// Refreshes only the button enablement and the DND button; nothing else is read from settings
    /// here.
    /// </summary>
    public void RefreshSettings()
    {
        UpdateCallControls();
        UpdateDndUi();
    }

    /// <summary>
    /// Compact mode hides the header and the incoming-call card and moves the actions card below
    /// the dialer, at y 624: the dialer ends at 610, leaving a 14 px gap. The expanded branch
    /// restores the layout built in InitializeComponent.
    /// </summary>
    public void SetCompactMode(bool compact)
    {
        lblTitle.Visible = !compact;
        lblSubtitle.Visible = !compact;
        pnlIncomingCall.Visible = !compact;

        if (compact)
        {
            pnlDialer.Location = new Point(17, 0);
            pnlDialer.Size = new Size(430, 610);
            pnlActions.Visible = true;
            pnlActions.Location = new Point(17, 624);
            pnlActions.Size = new Size(430, 194);
            LayoutCompactCallControls();
            return;
        }

        pnlDialer.Location = new Point(0, 96);
        pnlDialer.Size = new Size(430, 610);
        pnlActions.Visible = true;
        pnlActions.Location = new Point(454, 96);
        pnlActions.Size = new Size(656, 206);
        LayoutExpandedCallControls();
        pnlIncomingCall.Location = new Point(454, 322);
        pnlIncomingCall.Size = new Size(656, 180);
    }

    /// <summary>
    /// Three 124-px columns at x 20, 153 and 286, which are 133 apart, leaving 9-px gaps. The right
    /// edge at 410 fits inside the 430-px card.
    /// </summary>
    private void LayoutCompactCallControls()
    {
        btnMute.Location = new Point(20, 64);
        btnHold.Location = new Point(153, 64);
        btnTransfer.Location = new Point(286, 64);
        btnDtmf.Location = new Point(20, 120);
        btnRecord.Location = new Point(153, 120);
        btnDnd.Location = new Point(286, 120);

        foreach (var button in new[] { btnMute, btnHold, btnTransfer, btnDtmf, btnRecord, btnDnd })
        {
            button.Size = new Size(124, 42);
        }
    }

    /// <summary>
    /// PositionAction also resets each button to 190x44, which undoes the compact 124x42 size.
    /// </summary>
    private void LayoutExpandedCallControls()
    {
        PositionAction(btnMute, 24, 66);
        PositionAction(btnHold, 232, 66);
        PositionAction(btnTransfer, 440, 66);
        PositionAction(btnDtmf, 24, 124);
        PositionAction(btnRecord, 232, 124);
        PositionAction(btnDnd, 440, 124);
    }

    public void SetDialNumber(string number)
    {
        // Null becomes empty. Focus is taken so the user can keep typing digits.
        _dialled = number?.Trim() ?? "";
        UpdateDialDisplay();
        Focus();
    }

    /// <summary>
    /// Returns true only when the call is left ringing for the user to decide. It returns false
    /// when the page is not initialised, when DND rejects the call, and on every auto-answer path,
    /// whether or not the answer succeeded.
    /// </summary>
    public async Task<bool> PrepareIncomingCallAsync(string caller)
    {
        if (_settings == null || _sipService == null)
            return false;

        // If a call is already tracked, that entry is kept and no new one is opened for this
        // caller.
        BeginActiveCall("Incoming", caller);
        lblIncomingNumber.Text = caller;
        lblIncomingMessage.Text = "Incoming SIP call";
        pnlIncomingCall.FillColor = Theme.Surface2;
        btnAnswer.Enabled = true;
        btnReject.Enabled = true;

        if (_settings.Calls.DoNotDisturb)
        {
            lblIncomingMessage.Text = "Rejected by Do Not Disturb";
            btnAnswer.Enabled = false;
            btnReject.Enabled = false;
            // History is closed and the state cleared before the awaited reject, so a later
            // FinalizeActiveCallAsync finds no id and does not log the call again as Missed.
            _historyPage?.CompleteCall(_activeCallId, "Rejected (DND)");
            ClearActiveCall();
            await _sipService.RejectIncomingAsync();
            HideIncomingCall();
            return false;
        }

        // Only reached when DND is off, so a rejected caller never triggers the ringtone.
        TryStartIncomingRingtone();

        // Restores and raises the host window so a minimised or hidden app shows the caller.
        var form = FindForm();
        if (form != null)
        {
            if (!form.Visible)
                form.Show();
            if (form.WindowState == FormWindowState.Minimized)
                form.WindowState = FormWindowState.Normal;
            form.Activate();
            form.BringToFront();
        }

        if (_settings.Calls.AutoAnswer)
        {
            // After the delay, the call is answered only while it still waits: the user may have
            // answered or rejected it, or the caller hung up, in the meantime.
            if (_settings.Calls.AutoAnswerDelaySeconds > 0)
                await Task.Delay(TimeSpan.FromSeconds(_settings.Calls.AutoAnswerDelaySeconds));

            if (_sipService.HasIncomingCall)
                await AnswerPendingIncomingAsync();
            return false;
        }

        return true;
    }

    /// <summary>
    /// The ringtone stops before answering, whatever the outcome. The method returns the service's
    /// result, and on failure it closes history as "Answer failed".
    /// </summary>
    public async Task<bool> AnswerPendingIncomingAsync()
    {
        if (_sipService == null) return false;
        _ringtoneService?.Stop();

        var ok = await _sipService.AnswerIncomingAsync();
        if (ok)
        {
            _activeCallAnswered = true;
            if (_activeCallId.HasValue)
                _historyPage?.MarkAnswered(_activeCallId.Value);

            // Puts the caller's number in the dial display, which stays locked against Clear and
            // Delete while the call is active.
            _dialled = _activeNumber;
            UpdateDialDisplay();
            lblIncomingMessage.Text = "Call connected";
            btnAnswer.Enabled = false;
            btnReject.Enabled = false;
            // Starts only if RecordCalls is on. It runs after the answer succeeds, so a failed
            // answer never records.
            await StartRecordingIfNeededAsync();
        }
        else
        {
            _historyPage?.CompleteCall(_activeCallId, "Answer failed");
            ClearActiveCall();
        }

        UpdateCallControls();
        return ok;
    }

    private async void btnAnswer_Click(object? sender, EventArgs e)
    {
        await AnswerPendingIncomingAsync();
    }

    /// <summary>
    /// Logs the rejection and clears state before the SIP reject, so a following CallEnded does not
    /// finalise it as Missed.
    /// </summary>
    public async Task RejectPendingIncomingAsync()
    {
        if (_sipService == null) return;
        _ringtoneService?.Stop();
        _historyPage?.CompleteCall(_activeCallId, "Rejected");
        ClearActiveCall();
        await _sipService.RejectIncomingAsync();
        HideIncomingCall();
    }

    private async void btnReject_Click(object? sender, EventArgs e)
    {
        await RejectPendingIncomingAsync();
    }

    /// <summary>
    /// Resets only the card's display. The tracked-call fields are left to the callers.
    /// </summary>
    private void HideIncomingCall()
    {
        lblIncomingNumber.Text = "No incoming call";
        lblIncomingMessage.Text = "The caller will appear here when the phone rings.";
        btnAnswer.Enabled = false;
        btnReject.Enabled = false;
        pnlIncomingCall.FillColor = Theme.Surface;
    }

    /// <summary>
    /// A blank or missing file means no ringtone, and any exception from Play is swallowed so a
    /// sound failure cannot stop the incoming-call flow.
    /// </summary>
    private void TryStartIncomingRingtone()
    {
        if (_settings == null || _ringtoneService == null) return;
        var path = _settings.Ringtones.IncomingRingtonePath;
        if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path)) return;
        try { _ringtoneService.Play(path, _settings.Ringtones.RingtoneVolume); } catch { }
    }

    private void BeginActiveCall(string direction, string number)
    {
        // No-op while a call is tracked. Otherwise the id comes from the history page and is null
        // when there is none.
        if (_activeCallId.HasValue) return;
        _activeDirection = direction;
        _activeNumber = number;
        _activeCallAnswered = false;
        _stoppedRecordingPath = "";
        _activeCallId = _historyPage?.BeginCall(direction, number);
    }

    private void ClearActiveCall()
    {
        _activeCallId = null;
        _activeDirection = "";
        _activeNumber = "";
        _activeCallAnswered = false;
        _stoppedRecordingPath = "";
    }

    private async Task StartRecordingIfNeededAsync()
    {
        // A null _settings counts as recording off.
        if (_settings?.Calls.RecordCalls == true)
            await StartRecordingAsync();
    }

    private async Task StartRecordingAsync()
    {
        // Needs a tracked call, so recording is skipped without a history page. A null path from
        // StartAsync means failure and leaves the button as "Record".
        if (_recordingService.IsRecording || !_activeCallId.HasValue) return;
        var path = await _recordingService.StartAsync(_activeNumber, _activeDirection);
        if (path == null)
        {
            lblCallHint.Text = "Could not start call recording.";
            return;
        }

        btnRecord.Text = "Recording";
        btnRecord.FillColor = Theme.Accent;
    }

    private async Task<string> StopRecordingAsync()
    {
        // When not recording it returns the earlier stopped path. For example, after a manual stop
        // to file X, the later finalisation still reports X.
        if (!_recordingService.IsRecording) return _stoppedRecordingPath;
        var path = await _recordingService.StopAsync();
        _stoppedRecordingPath = path ?? "";
        btnRecord.Text = "Record";
        btnRecord.FillColor = Theme.Surface2;
        return _stoppedRecordingPath;
    }

    private async Task FinalizeActiveCallAsync()
    {
        if (!_activeCallId.HasValue) return;
        // The id is taken before the recording stops: END and CallEnded both finalise, and the
        // second must find no tracked call while the first waits for the recording.
        var callId = _activeCallId;
        _activeCallId = null;
        var recordingPath = await StopRecordingAsync();
        // Example: an incoming call that rings and is never answered gives Missed, and an outgoing
        // call whose dial failed gives Failed. A connected call of either direction gives
        // Completed.
        var status = _activeCallAnswered ? "Completed" : _activeDirection == "Incoming" ? "Missed" : "Failed";
        _historyPage?.CompleteCall(callId, status, recordingPath);
        ClearActiveCall();
    }

    private async void Dial_Click(object? sender, EventArgs e)
    {
        // The digit comes from the Tag set in NewDial. Controls without a string tag are ignored.
        if (sender is not Control c || c.Tag is not string digit) return;
        await HandleDigitAsync(digit);
    }

    private async Task HandleDigitAsync(string digit)
    {
        // During a call, digits become DTMF and never enter the buffer. Only one character from
        // 0-9, * or # is sent, so "+" from the keyboard is dropped mid-call but appended when
        // idle.
        if (_sipService?.IsCallActive == true)
        {
            if (digit.Length == 1 && "0123456789*#".Contains(digit[0]))
                await _sipService.SendDtmfAsync(digit[0]);
            return;
        }

        _dialled += digit;
        UpdateDialDisplay();
    }

    private void UpdateDialDisplay()
    {
        lblNumber.Text = string.IsNullOrWhiteSpace(_dialled) ? "Enter number" : _dialled;
    }

    private void btnClear_Click(object? sender, EventArgs e)
    {
        // Blocked during a call so the number on display cannot be changed.
        if (_sipService?.IsCallActive == true) return;
        _dialled = "";
        UpdateDialDisplay();
    }

    private void btnDelete_Click(object? sender, EventArgs e)
    {
        if (_sipService?.IsCallActive == true) return;
        // The length check keeps [..^1] from failing on an empty buffer. "123" becomes "12".
        if (_dialled.Length > 0)
            _dialled = _dialled[..^1];
        UpdateDialDisplay();
    }

    private async void btnCall_Click(object? sender, EventArgs e)
    {
        await PlaceCallAsync();
    }

    /// <summary>
    /// Checks run in order: empty number, then registration, then any busy state. Only the busy
    /// case returns without a hint.
    /// </summary>
    private async Task PlaceCallAsync()
    {
        if (_sipService == null) return;

        if (string.IsNullOrWhiteSpace(_dialled))
        {
            lblCallHint.Text = "Enter a number first.";
            return;
        }

        if (!_sipService.IsRegistered)
        {
            lblCallHint.Text = "Connect the SIP account first.";
            return;
        }

        if (_sipService.IsCallActive || _sipService.IsCalling || _sipService.IsRinging || _sipService.HasIncomingCall)
            return;

        // The history entry opens before dialling, so a failed attempt is still logged as Failed.
        BeginActiveCall("Outgoing", _dialled);
        if (await _sipService.MakeCallAsync(_dialled))
        {
            // A true result from MakeCallAsync is treated as connected, so this outgoing call
            // later finalises as Completed.
            _activeCallAnswered = true;
            if (_activeCallId.HasValue)
                _historyPage?.MarkAnswered(_activeCallId.Value);
            await StartRecordingIfNeededAsync();
        }
        else
        {
            _historyPage?.CompleteCall(_activeCallId, "Failed");
            ClearActiveCall();
        }

        UpdateCallControls();
    }

    /// <summary>
    /// Finalising here and again on CallEnded is harmless, because whichever runs second finds no
    /// tracked call.
    /// </summary>
    private async void btnHangup_Click(object? sender, EventArgs e)
    {
        if (_sipService == null) return;
        await _sipService.HangupAsync();
        _ringtoneService?.Stop();
        await FinalizeActiveCallAsync();
        HideIncomingCall();
        UpdateCallControls();
    }

    private async void btnMute_Click(object? sender, EventArgs e)
    {
        if (_sipService == null) return;
        // The label follows the state returned by the service rather than flipping locally. Hold
        // below works the same way.
        var muted = await _sipService.ToggleMuteAsync();
        btnMute.Text = muted ? "Unmute" : "Mute";
    }

    private async void btnHold_Click(object? sender, EventArgs e)
    {
        if (_sipService == null) return;
        var held = await _sipService.ToggleHoldAsync();
        btnHold.Text = held ? "Resume" : "Hold";
    }

    /// <summary>
    /// A cancelled or blank prompt returns empty, so no transfer is sent.
    /// </summary>
    private async void btnTransfer_Click(object? sender, EventArgs e)
    {
        if (_sipService == null || !_sipService.IsCallActive)
        {
            lblCallHint.Text = "No active call to transfer.";
            return;
        }

        var target = PromptForText("Blind Transfer", "Enter extension or number:");
        if (!string.IsNullOrWhiteSpace(target))
            await _sipService.BlindTransferAsync(target);
    }

    private void btnDtmf_Click(object? sender, EventArgs e)
    {
        // Only shows a hint. Tones are actually sent through the dial pad via HandleDigitAsync.
        lblCallHint.Text = _sipService?.IsCallActive == true ? "Use the dial pad to send DTMF." : "DTMF becomes available during a call.";
    }

    private async void btnRecord_Click(object? sender, EventArgs e)
    {
        if (_sipService?.IsCallActive != true)
        {
            lblCallHint.Text = "Recording is available during an active call.";
            return;
        }

        // Toggles recording. A manual start still needs a tracked call, as StartRecordingAsync
        // requires.
        if (_recordingService.IsRecording)
        {
            var path = await StopRecordingAsync();
            lblCallHint.Text = string.IsNullOrWhiteSpace(path) ? "Recording stopped." : "Recording saved.";
        }
        else
        {
            await StartRecordingAsync();
        }
    }

    private void btnDnd_Click(object? sender, EventArgs e)
    {
        if (_settings == null || _settingsService == null) return;
        // The new value is saved at once. PrepareIncomingCallAsync reads the flag on each call, so
        // it applies to the next incoming call.
        _settings.Calls.DoNotDisturb = !_settings.Calls.DoNotDisturb;
        _settingsService.Save(_settings);
        UpdateDndUi();
    }

    private void UpdateRegistrationUi(bool registered)
    {
        if (!registered)
        {
            // During an active call the disconnect hint is suppressed so it does not overwrite the
            // call status.
            if (_sipService?.IsCallActive != true)
                lblCallHint.Text = "SIP account disconnected.";
        }

        UpdateCallControls();
    }

    private void UpdateCallControls()
    {
        if (_sipService == null) return;
        // Busy covers dialling and ringing as well as connected calls. CALL also needs
        // registration, while mute, hold, transfer and record need a connected call.
        var busy = _sipService.IsCallActive || _sipService.IsCalling || _sipService.IsRinging;
        btnCall.Enabled = !busy && _sipService.IsRegistered;
        btnHangup.Enabled = busy;
        btnMute.Enabled = _sipService.IsCallActive;
        btnHold.Enabled = _sipService.IsCallActive;
        btnTransfer.Enabled = _sipService.IsCallActive;
        btnRecord.Enabled = _sipService.IsCallActive;
        btnCall.FillColor = btnCall.Enabled ? Theme.Accent : Theme.Surface3;
        btnHangup.FillColor = btnHangup.Enabled ? Theme.Danger : Theme.Surface3;
    }

    private void UpdateDndUi()
    {
        if (_settings == null) return;
        btnDnd.Text = _settings.Calls.DoNotDisturb ? "DND ON" : "DND";
        btnDnd.FillColor = _settings.Calls.DoNotDisturb ? Theme.Accent : Theme.Surface2;
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Modifier bits are masked off, so Shift+8 dials 8, not *. Numpad Multiply, Divide and Add
        // map to *, # and +. The tasks are not awaited, and returning true stops the key from
        // reaching other controls.
        switch (keyData & Keys.KeyCode)
        {
            case Keys.NumPad0: case Keys.D0: _ = HandleDigitAsync("0"); return true;
            case Keys.NumPad1: case Keys.D1: _ = HandleDigitAsync("1"); return true;
            case Keys.NumPad2: case Keys.D2: _ = HandleDigitAsync("2"); return true;
            case Keys.NumPad3: case Keys.D3: _ = HandleDigitAsync("3"); return true;
            case Keys.NumPad4: case Keys.D4: _ = HandleDigitAsync("4"); return true;
            case Keys.NumPad5: case Keys.D5: _ = HandleDigitAsync("5"); return true;
            case Keys.NumPad6: case Keys.D6: _ = HandleDigitAsync("6"); return true;
            case Keys.NumPad7: case Keys.D7: _ = HandleDigitAsync("7"); return true;
            case Keys.NumPad8: case Keys.D8: _ = HandleDigitAsync("8"); return true;
            case Keys.NumPad9: case Keys.D9: _ = HandleDigitAsync("9"); return true;
            case Keys.Multiply: _ = HandleDigitAsync("*"); return true;
            case Keys.Divide: _ = HandleDigitAsync("#"); return true;
            case Keys.Add: _ = HandleDigitAsync("+"); return true;
            case Keys.Back:
                btnDelete_Click(this, EventArgs.Empty);
                return true;
            case Keys.Delete: case Keys.Escape:
                btnClear_Click(this, EventArgs.Empty);
                return true;
            // Enter dials the buffer through the same checks as the CALL button.
            case Keys.Enter:
                _ = PlaceCallAsync();
                return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Modal prompt that returns the trimmed text only on OK (the button or Enter, via
    /// AcceptButton), and "" otherwise. The using statement disposes the dialog.
    /// </summary>
    private string PromptForText(string title, string prompt)
    {
        using var dialog = new Form
        {
            Text = title,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            ClientSize = new Size(420, 160),
            MinimizeBox = false,
            MaximizeBox = false,
            BackColor = Theme.Surface,
            ForeColor = Theme.Text
        };
        var label = new Label
        {
            Text = prompt,
            AutoSize = true,
            BackColor = Color.Transparent,
            ForeColor = Theme.Text,
            Location = new Point(18, 18)
        };
        var input = new TextBox
        {
            Location = new Point(18, 50),
            Width = 382,
            BackColor = Theme.Background,
            ForeColor = Theme.Text,
            BorderStyle = BorderStyle.FixedSingle
        };
        var ok = new Button { Text = "Transfer", DialogResult = DialogResult.OK, Location = new Point(230, 108), Width = 82 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(320, 108), Width = 82 };
        dialog.Controls.Add(label);
        dialog.Controls.Add(input);
        dialog.Controls.Add(ok);
        dialog.Controls.Add(cancel);
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        return dialog.ShowDialog(this) == DialogResult.OK ? input.Text.Trim() : "";
    }

    private void Ui(Action action)
    {
        // Skipped once the control is disposing, so late SIP events do not touch destroyed
        // controls. BeginInvoke queues the work without blocking the raising thread.
        if (IsDisposed || Disposing) return;
        if (InvokeRequired)
            BeginInvoke(action);
        else
            action();
    }

    /// <summary>
    /// Overload chosen for async lambdas. Off the UI thread it wraps the delegate in an async
    /// Action, so the awaited work also runs on the UI thread.
    /// </summary>
    private async void Ui(Func<Task> action)
    {
        if (IsDisposed || Disposing) return;
        if (InvokeRequired)
            BeginInvoke(new Action(async () => await action()));
        else
            await action();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    #region Designer

    private System.ComponentModel.IContainer components = null!;
    private Label lblTitle = null!;
    private Label lblSubtitle = null!;
    private Guna2Panel pnlDialer = null!;
    private Guna2Panel pnlActions = null!;
    private Guna2Panel pnlIncomingCall = null!;
    private Label lblNumber = null!;
    private Label lblCallHint = null!;
    private Label lblIncomingNumber = null!;
    private Label lblIncomingMessage = null!;
    private Guna2Button btn1 = null!, btn2 = null!, btn3 = null!, btn4 = null!, btn5 = null!, btn6 = null!;
    private Guna2Button btn7 = null!, btn8 = null!, btn9 = null!, btnStar = null!, btn0 = null!, btnHash = null!;
    private Guna2Button btnDelete = null!, btnClear = null!;
    private Guna2Button btnCall = null!, btnHangup = null!;
    private Guna2Button btnMute = null!, btnHold = null!, btnTransfer = null!, btnDtmf = null!, btnRecord = null!, btnDnd = null!;
    private Guna2Button btnAnswer = null!, btnReject = null!;

    /// <summary>
    /// Builds the expanded layout. SetCompactMode later moves these same controls.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();

        lblTitle = new Label();
        lblSubtitle = new Label();
        pnlDialer = new Guna2Panel();
        pnlActions = new Guna2Panel();
        pnlIncomingCall = new Guna2Panel();
        lblNumber = new Label();
        lblCallHint = new Label();
        lblIncomingNumber = new Label();
        lblIncomingMessage = new Label();

        btn1 = NewDial("1", "1");
        btn2 = NewDial("2\nABC", "2");
        btn3 = NewDial("3\nDEF", "3");
        btn4 = NewDial("4\nGHI", "4");
        btn5 = NewDial("5\nJKL", "5");
        btn6 = NewDial("6\nMNO", "6");
        btn7 = NewDial("7\nPQRS", "7");
        btn8 = NewDial("8\nTUV", "8");
        btn9 = NewDial("9\nWXYZ", "9");
        btnStar = NewDial("*", "*");
        btn0 = NewDial("0\n+", "0");
        btnHash = NewDial("#", "#");

        btnDelete = NewDarkButton("⌫ Delete");
        btnClear = NewDarkButton("Clear");
        btnCall = NewAccentButton("CALL");
        btnHangup = NewDarkButton("END");
        btnMute = NewDarkButton("Mute");
        btnHold = NewDarkButton("Hold");
        btnTransfer = NewDarkButton("Transfer");
        btnDtmf = NewDarkButton("DTMF");
        btnRecord = NewDarkButton("Record");
        btnDnd = NewDarkButton("DND");
        btnAnswer = NewAccentButton("ANSWER");
        btnReject = NewDarkButton("REJECT");

        SuspendLayout();
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Theme.Background;
        Size = new Size(1110, 720);

        ConfigureTransparentLabel(lblTitle, "Phone", 0, 0, 22f, true, Theme.Text);
        ConfigureTransparentLabel(lblSubtitle, "A clean, focused dialer for everyday calling.", 2, 50, 9.5f, false, Theme.Muted);

        ConfigureCard(pnlDialer, 0, 96, 430, 610);
        ConfigureCard(pnlActions, 454, 96, 656, 206);
        ConfigureCard(pnlIncomingCall, 454, 322, 656, 180);

        pnlDialer.Controls.Add(MakeLabel("Dial number", 24, 20, 10f, true, Theme.Muted));

        var displayPanel = new Guna2Panel
        {
            Location = new Point(24, 54),
            Size = new Size(382, 94),
            BorderRadius = 15,
            FillColor = Theme.Background,
            BorderColor = Theme.Border,
            BorderThickness = 1
        };
        lblNumber.Location = new Point(10, 12);
        lblNumber.Size = new Size(362, 46);
        lblNumber.Text = "Enter number";
        lblNumber.TextAlign = ContentAlignment.MiddleCenter;
        lblNumber.Font = Theme.Font(22f, FontStyle.Bold);
        lblNumber.ForeColor = Theme.Text;
        lblNumber.BackColor = Color.Transparent;

        lblCallHint.Location = new Point(10, 58);
        lblCallHint.Size = new Size(362, 24);
        lblCallHint.Text = "Ready to dial";
        lblCallHint.TextAlign = ContentAlignment.MiddleCenter;
        lblCallHint.Font = Theme.Font(9f, FontStyle.Regular);
        lblCallHint.ForeColor = Theme.Muted;
        lblCallHint.BackColor = Color.Transparent;

        displayPanel.Controls.Add(lblNumber);
        displayPanel.Controls.Add(lblCallHint);
        pnlDialer.Controls.Add(displayPanel);

        PositionDial(btn1, 24, 168);
        PositionDial(btn2, 151, 168);
        PositionDial(btn3, 278, 168);
        PositionDial(btn4, 24, 236);
        PositionDial(btn5, 151, 236);
        PositionDial(btn6, 278, 236);
        PositionDial(btn7, 24, 304);
        PositionDial(btn8, 151, 304);
        PositionDial(btn9, 278, 304);
        PositionDial(btnStar, 24, 372);
        PositionDial(btn0, 151, 372);
        PositionDial(btnHash, 278, 372);

        foreach (var button in new[] { btn1, btn2, btn3, btn4, btn5, btn6, btn7, btn8, btn9, btnStar, btn0, btnHash })
        {
            button.Click += Dial_Click;
            pnlDialer.Controls.Add(button);
        }

        btnDelete.Location = new Point(24, 454);
        btnDelete.Size = new Size(184, 44);
        btnDelete.Click += btnDelete_Click;
        btnClear.Location = new Point(222, 454);
        btnClear.Size = new Size(184, 44);
        btnClear.Click += btnClear_Click;

        btnCall.Location = new Point(24, 520);
        btnCall.Size = new Size(270, 52);
        btnCall.Click += btnCall_Click;
        btnHangup.Location = new Point(308, 520);
        btnHangup.Size = new Size(98, 52);
        btnHangup.FillColor = Theme.Danger;
        btnHangup.Click += btnHangup_Click;

        pnlDialer.Controls.Add(btnDelete);
        pnlDialer.Controls.Add(btnClear);
        pnlDialer.Controls.Add(btnCall);
        pnlDialer.Controls.Add(btnHangup);

        pnlActions.Controls.Add(MakeLabel("Call controls", 24, 20, 15f, true, Theme.Text));

        PositionAction(btnMute, 24, 66);
        PositionAction(btnHold, 232, 66);
        PositionAction(btnTransfer, 440, 66);
        PositionAction(btnDtmf, 24, 124);
        PositionAction(btnRecord, 232, 124);
        PositionAction(btnDnd, 440, 124);

        btnMute.Click += btnMute_Click;
        btnHold.Click += btnHold_Click;
        btnTransfer.Click += btnTransfer_Click;
        btnDtmf.Click += btnDtmf_Click;
        btnRecord.Click += btnRecord_Click;
        btnDnd.Click += btnDnd_Click;

        pnlActions.Controls.Add(btnMute);
        pnlActions.Controls.Add(btnHold);
        pnlActions.Controls.Add(btnTransfer);
        pnlActions.Controls.Add(btnDtmf);
        pnlActions.Controls.Add(btnRecord);
        pnlActions.Controls.Add(btnDnd);

        pnlIncomingCall.Controls.Add(MakeLabel("Incoming call", 24, 20, 15f, true, Theme.Text));
        lblIncomingNumber = MakeLabel("No incoming call", 24, 62, 13f, true, Theme.Text);
        lblIncomingMessage = MakeLabel("The caller will appear here when the phone rings.", 24, 92, 9f, false, Theme.Muted);

        btnAnswer.Location = new Point(402, 56);
        btnAnswer.Size = new Size(106, 46);
        btnAnswer.Click += btnAnswer_Click;
        btnReject.Location = new Point(522, 56);
        btnReject.Size = new Size(106, 46);
        btnReject.FillColor = Theme.Danger;
        btnReject.Click += btnReject_Click;

        pnlIncomingCall.Controls.Add(lblIncomingNumber);
        pnlIncomingCall.Controls.Add(lblIncomingMessage);
        pnlIncomingCall.Controls.Add(btnAnswer);
        pnlIncomingCall.Controls.Add(btnReject);

        Controls.Add(lblTitle);
        Controls.Add(lblSubtitle);
        Controls.Add(pnlDialer);
        Controls.Add(pnlActions);
        Controls.Add(pnlIncomingCall);
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// The Tag carries the character sent and the Text carries only the label. The "0\n+" key
    /// therefore always sends "0", and "+" comes only from the keyboard Add key.
    /// </summary>
    private Guna2Button NewDial(string text, string tag)
    {
        return new Guna2Button
        {
            Text = text,
            Tag = tag,
            Size = new Size(112, 56),
            BackColor = Color.Transparent,
            UseTransparentBackground = true,
            BorderRadius = 13,
            FillColor = Theme.Surface2,
            HoverState = { FillColor = Theme.Surface3 },
            ForeColor = Theme.Text,
            Font = Theme.Font(11f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
    }

    private Guna2Button NewDarkButton(string text)
    {
        return new Guna2Button
        {
            Text = text,
            BackColor = Color.Transparent,
            UseTransparentBackground = true,
            BorderRadius = 12,
            FillColor = Theme.Surface2,
            HoverState = { FillColor = Theme.Surface3 },
            ForeColor = Theme.Text,
            Font = Theme.Font(9.5f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
    }

    private Guna2Button NewAccentButton(string text)
    {
        return new Guna2Button
        {
            Text = text,
            BackColor = Color.Transparent,
            UseTransparentBackground = true,
            BorderRadius = 12,
            FillColor = Theme.Accent,
            HoverState = { FillColor = Theme.AccentHover },
            ForeColor = Color.White,
            Font = Theme.Font(10f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
    }

    private void PositionDial(Guna2Button button, int x, int y)
    {
        button.Location = new Point(x, y);
    }

    /// <summary>
    /// Fixed 190x44 size. Columns at x 24, 232 and 440 are 208 apart, so the right edge at 630 fits
    /// in the 656-px card.
    /// </summary>
    private void PositionAction(Guna2Button button, int x, int y)
    {
        button.Location = new Point(x, y);
        button.Size = new Size(190, 44);
    }

    private void ConfigureCard(Guna2Panel panel, int x, int y, int width, int height)
    {
        panel.Location = new Point(x, y);
        panel.Size = new Size(width, height);
        panel.BorderRadius = 18;
        panel.FillColor = Theme.Surface;
        panel.BorderColor = Theme.Border;
        panel.BorderThickness = 1;
    }

    private Label MakeLabel(string text, int x, int y, float size, bool bold, Color color)
    {
        return new Label
        {
            Text = text,
            AutoSize = true,
            BackColor = Color.Transparent,
            Location = new Point(x, y),
            Font = Theme.Font(size, bold ? FontStyle.Bold : FontStyle.Regular),
            ForeColor = color
        };
    }

    /// <summary>
    /// Styles an existing field label, whereas MakeLabel creates a new one. Title and subtitle are
    /// fields, so they need this form.
    /// </summary>
    private void ConfigureTransparentLabel(Label label, string text, int x, int y, float size, bool bold, Color color)
    {
        label.Text = text;
        label.AutoSize = true;
        label.BackColor = Color.Transparent;
        label.Location = new Point(x, y);
        label.Font = Theme.Font(size, bold ? FontStyle.Bold : FontStyle.Regular);
        label.ForeColor = color;
    }
    #endregion
}
