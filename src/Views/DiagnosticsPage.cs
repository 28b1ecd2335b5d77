/*
 * Shows the SIP account's registration state, its server, transport and STUN settings, and a
 * read-only diagnostic log with a hand-drawn scrollbar. Initialize stores the settings and SIP
 * service, subscribes to the service's events and fills the labels; until it is called, the
 * settings-dependent handlers return early. Service events are routed through Ui so that label and
 * log updates run on the control's thread. The log's native scrollbars are turned off. Instead, a
 * panel track and thumb are kept in step with the text box through the Win32 messages
 * EM_GETFIRSTVISIBLELINE and EM_LINESCROLL.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using MzansiCall.Models;
using MzansiCall.Services;
using MzansiCall.UI;

namespace MzansiCall.Views;

public class DiagnosticsPage : UserControl
{
    private AppSettings _settings = null!;
    private SipService _sipService = null!;
    /// <summary>
    /// EM_GETFIRSTVISIBLELINE returns the zero-based index of the topmost visible line, and
    /// EM_LINESCROLL scrolls vertically by the line count passed in lParam.
    /// </summary>
    private const int EM_GETFIRSTVISIBLELINE = 0x00CE;
    private const int EM_LINESCROLL = 0x00B6;
    /// <summary>
    /// The drag flag is true only between a left-button press on the thumb and the next mouse-up.
    /// </summary>
    private bool _draggingLogThumb;
    /// <summary>
    /// Y offset inside the thumb where the drag began, so the thumb keeps its grip point instead of
    /// jumping its top edge to the cursor.
    /// </summary>
    private int _logThumbDragOffset;

    private System.ComponentModel.IContainer? components;
    private Label lblTitle = null!;
    private Label lblSubtitle = null!;
    private Label lblAccountValue = null!;
    private Label lblIdentityValue = null!;
    private Label lblRegistrationValue = null!;
    private Label lblServerValue = null!;
    private Label lblTransportValue = null!;
    private Label lblStunValue = null!;
    private Guna.UI2.WinForms.Guna2Panel pnlConnection = null!;
    private Guna.UI2.WinForms.Guna2Panel pnlNetwork = null!;
    private Guna.UI2.WinForms.Guna2Panel pnlLog = null!;
    private Guna.UI2.WinForms.Guna2Button btnConnectionToggle = null!;
    private Guna.UI2.WinForms.Guna2Button btnRun = null!;
    private RichTextBox txtLog = null!;
    private Guna.UI2.WinForms.Guna2Panel pnlLogViewer = null!;
    private Guna.UI2.WinForms.Guna2Panel pnlLogScrollTrack = null!;
    private Guna.UI2.WinForms.Guna2Panel pnlLogScrollThumb = null!;

    /// <summary>
    /// Any text or size change in the log recomputes the thumb, so appended lines keep the
    /// scrollbar accurate.
    /// </summary>
    public DiagnosticsPage()
    {
        InitializeComponent();
        txtLog.MouseWheel += txtLog_MouseWheel;
        txtLog.TextChanged += (_, _) => UpdateLogScrollbar();
        txtLog.Resize += (_, _) => UpdateLogScrollbar();
        pnlLogScrollTrack.MouseDown += pnlLogScrollTrack_MouseDown;
        pnlLogScrollThumb.MouseDown += pnlLogScrollThumb_MouseDown;
        pnlLogScrollThumb.MouseMove += pnlLogScrollThumb_MouseMove;
        pnlLogScrollThumb.MouseUp += pnlLogScrollThumb_MouseUp;
    }

    public void Initialize(AppSettings settings, SipService sipService)
    {
        _settings = settings;
        _sipService = sipService;
        // SIP events can arrive off the UI thread, so every handler goes through Ui before it
        // touches controls.
        _sipService.RegistrationChanged += (_, registered) => Ui(() => UpdateConnectionUi(registered));
        // Each status message refreshes the connection labels. A blank message does only that and
        // adds nothing to the log.
        _sipService.StatusChanged += (_, message) => Ui(() =>
        {
            UpdateConnectionUi(_sipService.IsRegistered);
            if (!string.IsNullOrWhiteSpace(message))
            {
                // The newline comes first, so each message starts on its own line after whatever
                // text the log already holds.
                txtLog.AppendText($"{Environment.NewLine}[{DateTime.Now:HH:mm:ss}] {message}");
                UpdateLogScrollbar();
            }
        });
        RefreshSettings();
        UpdateConnectionUi(_sipService.IsRegistered);
    }

    public void RefreshSettings()
    {
        // Called before Initialize, _settings is still null and nothing is shown.
        if (_settings == null) return;
        lblServerValue.Text = string.IsNullOrWhiteSpace(_settings.Sip.SipServer) ? "Not configured" : $"{_settings.Sip.SipServer}:{_settings.Sip.Port}";
        lblTransportValue.Text = string.IsNullOrWhiteSpace(_settings.Sip.Transport) ? "-" : _settings.Sip.Transport;
        // The STUN label is set only here, while the server and transport labels are set again by
        // UpdateConnectionUi.
        lblStunValue.Text = string.IsNullOrWhiteSpace(_settings.Network.StunServer) ? "Not configured" : _settings.Network.StunServer;
        UpdateConnectionUi(_sipService?.IsRegistered ?? false);
    }

    private void UpdateConnectionUi(bool registered)
    {
        if (_settings == null) return;
        // A blank AccountName falls back to Username; for example, an empty account name with
        // username "alice" shows "alice".
        var account = string.IsNullOrWhiteSpace(_settings.Sip.AccountName) ? _settings.Sip.Username : _settings.Sip.AccountName;
        lblAccountValue.Text = string.IsNullOrWhiteSpace(account) ? "-" : account;
        lblIdentityValue.Text = string.IsNullOrWhiteSpace(_settings.Sip.Username) ? "-" : _settings.Sip.Username + "@" + _settings.Sip.Domain;
        lblRegistrationValue.Text = registered ? "●  Registered" : "●  Disconnected";
        lblRegistrationValue.ForeColor = registered ? Theme.Success : Theme.Muted;
        lblServerValue.Text = string.IsNullOrWhiteSpace(_settings.Sip.SipServer) ? "Not configured" : $"{_settings.Sip.SipServer}:{_settings.Sip.Port}";
        lblTransportValue.Text = string.IsNullOrWhiteSpace(_settings.Sip.Transport) ? "-" : _settings.Sip.Transport;
        btnConnectionToggle.Text = registered ? "Disconnect" : "Connect";
        btnConnectionToggle.FillColor = registered ? Theme.Surface3 : Theme.Accent;
    }

    /// <summary>
    /// The button stays disabled while the await runs, so the handler cannot start twice. The
    /// finally block re-enables it and redraws the labels from the service's actual state, whether
    /// the call succeeded, failed or threw.
    /// </summary>
    private async void btnConnectionToggle_Click(object sender, EventArgs e)
    {
        if (_settings == null || _sipService == null) return;
        btnConnectionToggle.Enabled = false;
        try
        {
            if (_sipService.IsRegistered)
            {
                await _sipService.DisconnectAsync(true);
            }
            else
            {
                // RegisterAsync reports failure with false rather than an exception, so a false
                // result gets its own warning.
                var connected = await _sipService.RegisterAsync(_settings.Sip);
                if (!connected)
                {
                    MessageBox.Show(
                        this,
                        "The SIP account could not be registered. Check the SIP settings and try again.",
                        "MzansiCall",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "SIP Connection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            btnConnectionToggle.Enabled = true;
            UpdateConnectionUi(_sipService.IsRegistered);
        }
    }

    /// <summary>
    /// The labels are refreshed before the report is built, because the report copies their text.
    /// </summary>
    private void btnRun_Click(object sender, EventArgs e)
    {
        if (_settings == null || _sipService == null) return;
        var errors = _sipService.Validate(_settings.Sip);
        UpdateConnectionUi(_sipService.IsRegistered);
        var lines = new List<string> {
            $"MzansiCall SIP Diagnostics - {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
            "",
            "Account: " + lblAccountValue.Text,
            "Identity: " + lblIdentityValue.Text,
            "Registration: " + (_sipService.IsRegistered ? "Registered" : "Disconnected"),
            "Server: " + lblServerValue.Text,
            "Transport: " + lblTransportValue.Text,
            "STUN: " + lblStunValue.Text,
            ""
        };
        if (errors.Count == 0) lines.Add("Configuration validation: OK"); else { lines.Add("Configuration validation errors:"); lines.AddRange(errors.Select(error => "- " + error)); }
        // Assigning Text replaces the log, so status lines appended earlier are cleared.
        txtLog.Text = string.Join(Environment.NewLine, lines);
        txtLog.SelectionStart = 0; txtLog.SelectionLength = 0; ScrollLogToLine(0); UpdateLogScrollbar();
    }

    private void txtLog_MouseWheel(object? sender, MouseEventArgs e)
    {
        // Each wheel event scrolls exactly three lines, whatever its Delta size. A positive delta,
        // wheel away from the user, scrolls up.
        var delta = e.Delta > 0 ? -3 : 3;
        SendMessage(txtLog.Handle, EM_LINESCROLL, IntPtr.Zero, new IntPtr(delta));
        UpdateLogScrollbar();
    }

    private void pnlLogScrollTrack_MouseDown(object? sender, MouseEventArgs e)
    {
        // The thumb is a child of the track, so its Bounds and e.Location share track coordinates;
        // a press on the thumb is left to the drag handlers.
        if (pnlLogScrollThumb.Bounds.Contains(e.Location)) return;
        var maxThumbY = Math.Max(1, pnlLogScrollTrack.Height - pnlLogScrollThumb.Height);
        // This centres the thumb on the click. With a 146px track and 44px thumb, a click at Y 100
        // gives 100 - 22 = 78, within the maximum of 102.
        var desiredThumbY = Math.Clamp(e.Y - pnlLogScrollThumb.Height / 2, 0, maxThumbY);
        ScrollFromThumbPosition(desiredThumbY);
    }

    private void pnlLogScrollThumb_MouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        _draggingLogThumb = true;
        _logThumbDragOffset = e.Y;
        // Capturing the mouse keeps MouseMove and MouseUp coming to the thumb even when the
        // pointer leaves it.
        pnlLogScrollThumb.Capture = true;
    }

    private void pnlLogScrollThumb_MouseMove(object? sender, MouseEventArgs e)
    {
        if (!_draggingLogThumb) return;
        // e.Location is relative to the moving thumb, so it goes through screen coordinates to get
        // a stable position on the track.
        var trackPoint = pnlLogScrollTrack.PointToClient(pnlLogScrollThumb.PointToScreen(e.Location));
        var maxThumbY = Math.Max(1, pnlLogScrollTrack.Height - pnlLogScrollThumb.Height);
        var desiredThumbY = Math.Clamp(trackPoint.Y - _logThumbDragOffset, 0, maxThumbY);
        ScrollFromThumbPosition(desiredThumbY);
    }

    private void pnlLogScrollThumb_MouseUp(object? sender, MouseEventArgs e)
    {
        _draggingLogThumb = false;
        pnlLogScrollThumb.Capture = false;
    }

    /// <summary>
    /// Thumb position maps linearly to the first visible line. With 40 lines, 10 visible, a maximum
    /// thumb Y of 102 and thumbY 51, the target is round(0.5 * 30) = 15.
    /// </summary>
    private void ScrollFromThumbPosition(int thumbY)
    {
        var totalLines = Math.Max(1, txtLog.Lines.Length);
        // Visible lines are client height divided by font height, rounded down, so a partly shown
        // last line is not counted. WordWrap is off, so each entry in Lines is one displayed line.
        var visibleLines = Math.Max(1, txtLog.ClientSize.Height / Math.Max(1, txtLog.Font.Height));
        var maxFirstLine = Math.Max(0, totalLines - visibleLines);
        var maxThumbY = Math.Max(1, pnlLogScrollTrack.Height - pnlLogScrollThumb.Height);
        var targetFirstLine = maxFirstLine == 0
            ? 0
            : (int)Math.Round((double)thumbY / maxThumbY * maxFirstLine);
        ScrollLogToLine(targetFirstLine);
        UpdateLogScrollbar();
    }

    /// <summary>
    /// EM_LINESCROLL moves relative to the current position, so the absolute target becomes a delta
    /// from the current first visible line.
    /// </summary>
    private void ScrollLogToLine(int targetLine)
    {
        var firstVisibleLine = SendMessage(txtLog.Handle, EM_GETFIRSTVISIBLELINE, IntPtr.Zero, IntPtr.Zero).ToInt32();
        var delta = targetLine - firstVisibleLine;
        if (delta != 0)
            SendMessage(txtLog.Handle, EM_LINESCROLL, IntPtr.Zero, new IntPtr(delta));
    }

    private void UpdateLogScrollbar()
    {
        // Once either control is disposed, the function exits without touching it.
        if (txtLog.IsDisposed || pnlLogScrollTrack.IsDisposed) return;
        var totalLines = Math.Max(1, txtLog.Lines.Length);
        var visibleLines = Math.Max(1, txtLog.ClientSize.Height / Math.Max(1, txtLog.Font.Height));
        var needsScrollbar = totalLines > visibleLines;
        pnlLogScrollTrack.Visible = needsScrollbar;
        if (!needsScrollbar) return;

        var trackHeight = pnlLogScrollTrack.Height;
        // The thumb is proportional to the visible share but at least 34px tall. With a 146px
        // track, 10 visible and 100 total, 14.6 rounds to 15 and is raised to 34.
        var thumbHeight = Math.Clamp((int)Math.Round(trackHeight * ((double)visibleLines / totalLines)), 34, trackHeight);
        pnlLogScrollThumb.Height = thumbHeight;
        var firstVisibleLine = SendMessage(txtLog.Handle, EM_GETFIRSTVISIBLELINE, IntPtr.Zero, IntPtr.Zero).ToInt32();
        // Floors of 1 keep both divisors nonzero. With 45 as the first line and 90 as the maximum,
        // the ratio is 0.5, so the top is 0.5 * 112 = 56.
        var maxFirstLine = Math.Max(1, totalLines - visibleLines);
        var maxThumbY = Math.Max(1, trackHeight - thumbHeight);
        var thumbY = (int)Math.Round(Math.Clamp((double)firstVisibleLine / maxFirstLine, 0, 1) * maxThumbY);
        pnlLogScrollThumb.Top = thumbY;
    }


    /// <summary>
    /// BeginInvoke queues the action without waiting. After disposal the action is dropped.
    /// </summary>
    private void Ui(Action action)
    {
        if (IsDisposed || Disposing) return;
        if (InvokeRequired) BeginInvoke(action); else action();
    }

    protected override void Dispose(bool disposing) { if (disposing && components != null) components.Dispose(); base.Dispose(disposing); }

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    /// <summary>
    /// All controls are placed with fixed pixel coordinates, and AutoScaleMode None turns off
    /// automatic scaling. The value labels that end up in the cards are the ones returned by
    /// MakeLabel.
    /// </summary>
    private void InitializeComponent()
{
        components = new System.ComponentModel.Container();
        lblTitle = new Label();
        lblSubtitle = new Label();
        lblAccountValue = new Label();
        lblIdentityValue = new Label();
        lblRegistrationValue = new Label();
        lblServerValue = new Label();
        lblTransportValue = new Label();
        lblStunValue = new Label();
        pnlConnection = new Guna.UI2.WinForms.Guna2Panel();
        pnlNetwork = new Guna.UI2.WinForms.Guna2Panel();
        pnlLog = new Guna.UI2.WinForms.Guna2Panel();
        btnConnectionToggle = NewAccentButton("Connect");
        btnRun = NewAccentButton("Run Diagnostics");
        txtLog = new RichTextBox();
        pnlLogViewer = new Guna.UI2.WinForms.Guna2Panel();
        pnlLogScrollTrack = new Guna.UI2.WinForms.Guna2Panel();
        pnlLogScrollThumb = new Guna.UI2.WinForms.Guna2Panel();

        SuspendLayout();
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Theme.Background;
        Size = new Size(1110, 720);

        SetLabel(lblTitle, "Diagnostics", 0, 0, 22, true, Theme.Text);
        SetLabel(lblSubtitle, "Inspect live SIP connection status, network configuration and logs.", 2, 50, 9.5f, false, Theme.Muted);

        ConfigureCard(pnlConnection, 0, 96, 1110, 170);
        ConfigureCard(pnlNetwork, 0, 286, 1110, 128);
        ConfigureCard(pnlLog, 0, 434, 1110, 282);

        var connectionAccent = new Guna.UI2.WinForms.Guna2Panel { Location = new Point(26, 18), Size = new Size(76, 4), BorderRadius = 2, FillColor = Theme.Accent };
        pnlConnection.Controls.Add(connectionAccent);
        pnlConnection.Controls.Add(MakeLabel("Connection", 26, 32, 15, true, Theme.Text));
        pnlConnection.Controls.Add(MakeLabel("ACCOUNT", 26, 76, 8, true, Theme.Muted));
        lblAccountValue = MakeLabel("-", 26, 96, 10.5f, true, Theme.Text);
        lblIdentityValue = MakeLabel("-", 26, 120, 8.75f, false, Theme.Muted);
        pnlConnection.Controls.Add(MakeLabel("STATUS", 314, 76, 8, true, Theme.Muted));
        lblRegistrationValue = MakeLabel("●  Disconnected", 314, 98, 10.5f, true, Theme.Muted);
        pnlConnection.Controls.Add(MakeLabel("SERVER", 512, 76, 8, true, Theme.Muted));
        lblServerValue = MakeLabel("Not configured", 512, 98, 9.5f, false, Theme.Text);
        pnlConnection.Controls.Add(MakeLabel("TRANSPORT", 748, 76, 8, true, Theme.Muted));
        lblTransportValue = MakeLabel("-", 748, 98, 9.5f, false, Theme.Text);
        btnConnectionToggle.Location = new Point(906, 76);
        btnConnectionToggle.Size = new Size(172, 46);
        btnConnectionToggle.Click += btnConnectionToggle_Click;
        pnlConnection.Controls.Add(lblAccountValue);
        pnlConnection.Controls.Add(lblIdentityValue);
        pnlConnection.Controls.Add(lblRegistrationValue);
        pnlConnection.Controls.Add(lblServerValue);
        pnlConnection.Controls.Add(lblTransportValue);
        pnlConnection.Controls.Add(btnConnectionToggle);

        pnlNetwork.Controls.Add(MakeLabel("Network", 26, 22, 15, true, Theme.Text));
        pnlNetwork.Controls.Add(MakeLabel("STUN SERVER", 26, 66, 8, true, Theme.Muted));
        lblStunValue = MakeLabel("Not configured", 26, 88, 9.5f, false, Theme.Text);
        pnlNetwork.Controls.Add(lblStunValue);
        btnRun.Location = new Point(874, 48);
        btnRun.Size = new Size(204, 46);
        btnRun.Click += btnRun_Click;
        pnlNetwork.Controls.Add(btnRun);

        var logAccent = new Guna.UI2.WinForms.Guna2Panel { Location = new Point(26, 18), Size = new Size(76, 4), BorderRadius = 2, FillColor = Theme.Accent };
        pnlLog.Controls.Add(logAccent);
        pnlLog.Controls.Add(MakeLabel("Diagnostic log", 26, 32, 15, true, Theme.Text));
        pnlLog.Controls.Add(MakeLabel("Live SIP and network output", 26, 56, 8.5f, false, Theme.Muted));
        pnlLogViewer.Location = new Point(24, 86);
        pnlLogViewer.Size = new Size(1062, 170);
        pnlLogViewer.BorderRadius = 14;
        pnlLogViewer.FillColor = Theme.Background;
        pnlLogViewer.BorderColor = Theme.Border;
        pnlLogViewer.BorderThickness = 1;
        txtLog.Location = new Point(16, 12);
        txtLog.Size = new Size(1012, 146);
        txtLog.ReadOnly = true;
        txtLog.ScrollBars = RichTextBoxScrollBars.None;
        txtLog.BackColor = Theme.Background;
        txtLog.ForeColor = Theme.Muted;
        txtLog.BorderStyle = BorderStyle.None;
        txtLog.Font = new Font("Consolas", 9.75f);
        txtLog.Text = "Run diagnostics to inspect the current SIP configuration.";
        txtLog.DetectUrls = false;
        txtLog.WordWrap = false;
        txtLog.TabStop = false;
        pnlLogScrollTrack.Location = new Point(1040, 12);
        pnlLogScrollTrack.Size = new Size(8, 146);
        pnlLogScrollTrack.BorderRadius = 4;
        pnlLogScrollTrack.FillColor = Theme.Surface3;
        pnlLogScrollThumb.Location = new Point(0, 0);
        pnlLogScrollThumb.Size = new Size(8, 44);
        pnlLogScrollThumb.BorderRadius = 4;
        pnlLogScrollThumb.FillColor = Theme.Accent;
        pnlLogScrollThumb.Cursor = Cursors.Hand;
        pnlLogScrollTrack.Controls.Add(pnlLogScrollThumb);
        pnlLogViewer.Controls.Add(txtLog);
        pnlLogViewer.Controls.Add(pnlLogScrollTrack);
        pnlLog.Controls.Add(pnlLogViewer);

        Controls.Add(lblTitle);
        Controls.Add(lblSubtitle);
        Controls.Add(pnlConnection);
        Controls.Add(pnlNetwork);
        Controls.Add(pnlLog);
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// Gives a panel the shared card look: rounded corners, surface fill and a one-pixel border.
    /// </summary>
    private void ConfigureCard(Guna.UI2.WinForms.Guna2Panel panel, int x, int y, int width, int height)
    {
        panel.Location = new Point(x, y);
        panel.Size = new Size(width, height);
        panel.BorderRadius = 18;
        panel.FillColor = Theme.Surface;
        panel.BorderColor = Theme.Border;
        panel.BorderThickness = 1;
    }

    private Guna.UI2.WinForms.Guna2Button NewAccentButton(string text) => new() { Text = text, BackColor = Color.Transparent, UseTransparentBackground = true, BorderRadius = 11, FillColor = Theme.Accent, HoverState = { FillColor = Theme.AccentHover }, ForeColor = Color.White, Font = Theme.Font(9.5f, FontStyle.Bold) };
    /// <summary>
    /// MakeLabel builds a new label, while SetLabel applies the same styling to one that already
    /// exists.
    /// </summary>
    private Label MakeLabel(string text, int x, int y, float size, bool bold, Color color) => new() { Text = text, AutoSize = true, BackColor = Color.Transparent, Location = new Point(x, y), Font = Theme.Font(size, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = color };
    private void SetLabel(Label label, string text, int x, int y, float size, bool bold, Color color)
    {
        label.Text = text; label.AutoSize = true; label.BackColor = Color.Transparent; label.Location = new Point(x, y);
        label.Font = Theme.Font(size, bold ? FontStyle.Bold : FontStyle.Regular); label.ForeColor = color;
    }
}
