/*
 * Main window of the softphone: it builds a borderless shell with a header, a navigation sidebar
 * and a page host, then hands the shared settings, SIP, ringtone and history objects to the pages.
 * Navigation buttons swap one reused page at a time into the host. A menu toggle switches between
 * the full layout and a fixed 500×950 compact phone view, saving the expanded bounds on the way in
 * and restoring them on the way out. SIP events may be raised on another thread, so they are
 * marshalled back with BeginInvoke. Minimizing hides the window in the tray, and a real exit goes
 * through FormClosing, which cancels once to disconnect SIP and then closes again.
 */
using MzansiCall.Models;
using MzansiCall.Services;
using MzansiCall.UI;
using MzansiCall.Views;

namespace MzansiCall;

public class MainForm : Form
{
    /// <summary>
    /// Creates every control and lays it out in fixed pixel coordinates; AutoScaleMode is None, so
    /// the form does no DPI scaling of its own. The constructor calls this first because every
    /// control field is null until it is assigned here. The page host is added before the sidebar
    /// and the header because WinForms docks the last-added control first: the header takes the
    /// full top strip, the sidebar takes the left side below it, and the host fills the rest. The
    /// header is also the drag handle for the borderless window.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();

        pnlHeader = new Guna.UI2.WinForms.Guna2Panel();
        pnlWindowControls = new Guna.UI2.WinForms.Guna2Panel();
        pnlSidebar = new Guna.UI2.WinForms.Guna2Panel();
        pnlNavigation = new Guna.UI2.WinForms.Guna2Panel();
        pnlPageHost = new Panel();

        picSidebarLogo = new Guna.UI2.WinForms.Guna2PictureBox();
        picCollapsedBrand = new Guna.UI2.WinForms.Guna2PictureBox();
        picCompactHeaderLogo = new Guna.UI2.WinForms.Guna2PictureBox();

        btnMenu = new Guna.UI2.WinForms.Guna2Button();
        btnPhone = new Guna.UI2.WinForms.Guna2Button();
        btnContacts = new Guna.UI2.WinForms.Guna2Button();
        btnHistory = new Guna.UI2.WinForms.Guna2Button();
        btnSettings = new Guna.UI2.WinForms.Guna2Button();
        btnDiagnostics = new Guna.UI2.WinForms.Guna2Button();
        lblConnection = new Label();
        lblVersion = new Label();
        btnMinimize = new Guna.UI2.WinForms.Guna2ControlBox();
        btnMaximize = new Guna.UI2.WinForms.Guna2ControlBox();
        btnClose = new Guna.UI2.WinForms.Guna2ControlBox();

        notifyIcon = new NotifyIcon(components);
        trayMenu = new ContextMenuStrip(components);
        trayOpen = new ToolStripMenuItem();
        trayExit = new ToolStripMenuItem();
        borderlessForm = new Guna.UI2.WinForms.Guna2BorderlessForm(components);
        dragControl = new Guna.UI2.WinForms.Guna2DragControl(components);

        ((System.ComponentModel.ISupportInitialize)picSidebarLogo).BeginInit();
        ((System.ComponentModel.ISupportInitialize)picCollapsedBrand).BeginInit();
        ((System.ComponentModel.ISupportInitialize)picCompactHeaderLogo).BeginInit();
        SuspendLayout();

        AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
        BackColor = Theme.Background;
        ClientSize = new Size(1420, 860);
        MinimumSize = new Size(1220, 760);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        Text = "MzansiCall";
        Resize += MainForm_Resize;
        FormClosing += MainForm_FormClosing;

        pnlHeader.Dock = DockStyle.Top;
        // The full width first, so the right-anchored status label keeps its place when docked.
        pnlHeader.Size = new Size(1420, 72);
        pnlHeader.FillColor = Theme.Surface;

        btnMenu.Location = new Point(18, 16);
        btnMenu.Size = new Size(44, 40);
        btnMenu.BackColor = Color.Transparent;
        btnMenu.UseTransparentBackground = true;
        btnMenu.BorderRadius = 10;
        btnMenu.Text = "☰";
        btnMenu.FillColor = Color.Transparent;
        btnMenu.HoverState.FillColor = Theme.Surface3;
        btnMenu.PressedColor = Color.Transparent;
        btnMenu.ForeColor = Theme.Text;
        btnMenu.Font = Theme.Font(13F, FontStyle.Bold);
        btnMenu.Click += btnMenu_Click;

        picCompactHeaderLogo.Location = new Point(214, 12);
        picCompactHeaderLogo.Size = new Size(72, 48);
        picCompactHeaderLogo.SizeMode = PictureBoxSizeMode.Zoom;
        picCompactHeaderLogo.BackColor = Color.Transparent;
        picCompactHeaderLogo.FillColor = Color.Transparent;
        picCompactHeaderLogo.UseTransparentBackground = true;
        picCompactHeaderLogo.Visible = false;

        lblConnection.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblConnection.AutoSize = false;
        lblConnection.BackColor = Color.Transparent;
        lblConnection.Location = new Point(1010, 0);
        lblConnection.Size = new Size(190, 72);
        lblConnection.Text = "●  Offline";
        lblConnection.TextAlign = ContentAlignment.MiddleRight;
        lblConnection.Font = Theme.Font(9.5F, FontStyle.Bold);
        lblConnection.ForeColor = Theme.Muted;

        pnlWindowControls.Dock = DockStyle.Right;
        pnlWindowControls.Width = 196;
        pnlWindowControls.FillColor = Color.Transparent;
        pnlWindowControls.BackColor = Color.Transparent;

        ConfigureControlBox(btnMinimize,
            12,
            Guna.UI2.WinForms.Enums.ControlBoxType.MinimizeBox,
            false);

        ConfigureControlBox(btnMaximize,
            72,
            Guna.UI2.WinForms.Enums.ControlBoxType.MaximizeBox,
            false);

        ConfigureControlBox(btnClose,
            132,
            Guna.UI2.WinForms.Enums.ControlBoxType.CloseBox,
            true);

        pnlWindowControls.Controls.Add(btnMinimize);
        pnlWindowControls.Controls.Add(btnMaximize);
        pnlWindowControls.Controls.Add(btnClose);

        pnlHeader.Controls.Add(btnMenu);
        pnlHeader.Controls.Add(picCompactHeaderLogo);
        pnlHeader.Controls.Add(lblConnection);
        pnlHeader.Controls.Add(pnlWindowControls);
        
        pnlSidebar.Dock = DockStyle.Left;
        pnlSidebar.Width = 250;
        pnlSidebar.FillColor = Theme.Surface;

        picSidebarLogo.Location = new Point(69, 14);
        picSidebarLogo.Size = new Size(112, 112);
        picSidebarLogo.SizeMode = PictureBoxSizeMode.Zoom;
        picSidebarLogo.BackColor = Color.Transparent;
        picSidebarLogo.FillColor = Color.Transparent;
        picSidebarLogo.UseTransparentBackground = true;

        picCollapsedBrand.Location = new Point(14, 22);
        picCollapsedBrand.Size = new Size(58, 58);
        picCollapsedBrand.SizeMode = PictureBoxSizeMode.Zoom;
        picCollapsedBrand.BackColor = Color.Transparent;
        picCollapsedBrand.FillColor = Color.Transparent;
        picCollapsedBrand.UseTransparentBackground = true;
        picCollapsedBrand.Visible = false;

        pnlNavigation.Location = new Point(18, 154);
        pnlNavigation.Size = new Size(214, 340);
        pnlNavigation.FillColor = Color.Transparent;
        pnlNavigation.BackColor = Color.Transparent;

        ConfigureNav(btnPhone, "☎    Phone", 0);
        ConfigureNav(btnContacts, "👥    Contacts", 62);
        ConfigureNav(btnHistory, "◷    Call History", 124);
        ConfigureNav(btnSettings, "⚙    Settings", 186);
        ConfigureNav(btnDiagnostics, "🛠    Diagnostics", 248);
        btnPhone.Click += btnPhone_Click;
        btnContacts.Click += btnContacts_Click;
        btnHistory.Click += btnHistory_Click;
        btnSettings.Click += btnSettings_Click;
        btnDiagnostics.Click += btnDiagnostics_Click;

        pnlNavigation.Controls.Add(btnPhone);
        pnlNavigation.Controls.Add(btnContacts);
        pnlNavigation.Controls.Add(btnHistory);
        pnlNavigation.Controls.Add(btnSettings);
        pnlNavigation.Controls.Add(btnDiagnostics);

        lblVersion.AutoSize = true;
        lblVersion.BackColor = Color.Transparent;
        lblVersion.Location = new Point(30, 790);
        lblVersion.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        lblVersion.Text = "MZANSICALL  •  1.0.0\r\nDEVELOPED BY EXAMPLE SOFTWARE";
        lblVersion.Font = Theme.Font(8.3F, FontStyle.Regular);
        lblVersion.ForeColor = Theme.Muted;
        
	    pnlSidebar.Controls.Add(picSidebarLogo);
        pnlSidebar.Controls.Add(picCollapsedBrand);
        pnlSidebar.Controls.Add(pnlNavigation);
        pnlSidebar.Controls.Add(lblVersion);
        
        pnlPageHost.Dock = DockStyle.Fill;
        pnlPageHost.Padding = new Padding(28);
        pnlPageHost.BackColor = Theme.Background;

        trayOpen.Text = "Open MzansiCall";
        trayOpen.Click += trayOpen_Click;
        trayExit.Text = "Exit";
        trayExit.Click += trayExit_Click;
        trayMenu.Items.AddRange(new ToolStripItem[] { trayOpen, trayExit });
        notifyIcon.Text = "MzansiCall";
        notifyIcon.Visible = false;
        notifyIcon.ContextMenuStrip = trayMenu;
        notifyIcon.DoubleClick += notifyIcon_DoubleClick;

        Controls.Add(pnlPageHost);
        Controls.Add(pnlSidebar);
        Controls.Add(pnlHeader);

        borderlessForm.ContainerControl = this;
        borderlessForm.BorderRadius = 24;
        borderlessForm.ResizeForm = true;
        borderlessForm.TransparentWhileDrag = true;

        dragControl.TargetControl = pnlHeader;
        dragControl.TransparentWhileDrag = false;

        ((System.ComponentModel.ISupportInitialize)picSidebarLogo).EndInit();
        ((System.ComponentModel.ISupportInitialize)picCollapsedBrand).EndInit();
        ((System.ComponentModel.ISupportInitialize)picCompactHeaderLogo).EndInit();
	    ResumeLayout(false);
	}
	
	/// <summary>
	/// Gives a sidebar button its expanded look at vertical offset y. Callers space the buttons 62
	/// px apart (50 px tall plus a 12 px gap), so the fifth starts at 248 and ends at 298, inside
	/// the 340 px navigation panel.
	/// </summary>
	private void ConfigureNav(Guna.UI2.WinForms.Guna2Button button, string text, int y)
    {
        button.Location = new Point(0, y);
        button.Size = new Size(214, 50);
        button.BackColor = Color.Transparent;
        button.UseTransparentBackground = true;
        button.Text = text;
        // The left padding and left alignment match ConfigureExpandedNav, so leaving compact mode
        // restores exactly this look.
        button.Padding = new Padding(10, 0, 0, 0);
        button.BorderRadius = 13;
        // Surface2 is the unselected fill; SelectNav switches the current button to Accent.
        button.FillColor = Theme.Surface2;
        button.HoverState.FillColor = Theme.Surface3;
        button.ForeColor = Theme.Text;
        button.Font = Theme.Font(10F, FontStyle.Bold);
        button.TextAlign = HorizontalAlignment.Left;
        button.Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Places a window box at x, 18 px down in the 72 px header. The boxes sit 60 px apart (48 wide
    /// plus a 12 px gap), at 12, 72 and 132, so the last one ends at 180 inside the 196 px panel.
    /// Only the close box hovers in the accent color.
    /// </summary>
    private void ConfigureControlBox(
        Guna.UI2.WinForms.Guna2ControlBox button,
        int x,
        Guna.UI2.WinForms.Enums.ControlBoxType type,
        bool close)
    {
        button.Location = new Point(x, 18);
        button.Size = new Size(48, 36);
        button.ControlBoxType = type;
        button.BackColor = Color.Transparent;
        button.FillColor = Color.Transparent;
        button.IconColor = Theme.Text;
        button.HoverState.FillColor = close
            ? Theme.Accent
            : Theme.Surface3;
    }

    private readonly SettingsService _settingsService = new();
    private readonly RingtoneService _ringtoneService = new();
    private readonly SipService _sipService = new();
    private readonly FactoryResetService _factoryResetService = new();
    /// <summary>
    /// Loaded once in the constructor and passed to each page's Initialize.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// The pages are created once and only reparented by ShowPage, so their state survives
    /// switching between pages.
    /// </summary>
    private readonly PhonePage _phonePage = new();
    private readonly ContactsPage _contactsPage = new();
    private readonly CallHistoryPage _historyPage = new();
    private readonly SettingsPage _settingsPage = new();
    private readonly DiagnosticsPage _diagnosticsPage = new();
    /// <summary>
    /// True while the compact phone-only view is shown.
    /// </summary>
    private bool _sidebarCollapsed;
    /// <summary>
    /// Set when the next close should really end the app rather than be treated as an ordinary
    /// close.
    /// </summary>
    private bool _allowExit;
    /// <summary>
    /// Lets FormClosing disconnect SIP only once, so the close it re-issues goes through.
    /// </summary>
    private bool _sipDisconnected;
    /// <summary>
    /// Saved by ApplySidebarState when collapsing; it stays empty until the first collapse, which
    /// is why expanding checks for a width greater than 0.
    /// </summary>
    private Rectangle _expandedBounds;
    private Size _expandedMinimumSize;

    /// <summary>
    /// The call order matters: controls must exist before the logos load, and the settings must be
    /// loaded before they are passed to the pages' Initialize methods.
    /// </summary>
    public MainForm()
    {
        InitializeComponent();

        _settings = _settingsService.Load();
        BrandLoader.LoadPicture(picSidebarLogo, "MzansiCall_Logo.png");
        BrandLoader.LoadPicture(picCollapsedBrand, "MzansiCall_AppIcon.png");
        BrandLoader.LoadPicture(picCompactHeaderLogo, "MzansiCall_AppIcon.png");

        _phonePage.Initialize(_settings, _sipService, _settingsService, _ringtoneService, _historyPage);
        _contactsPage.Initialize(_settings);
        // Prefills the dialer and switches to the phone page without changing the sidebar state.
        _contactsPage.CallRequested += (_, number) =>
        {
            _phonePage.SetDialNumber(number);
            ShowPage(_phonePage);
            SelectNav(btnPhone);
        };
        _settingsPage.Initialize(_settings, _settingsService, _ringtoneService);
        // After a save, the phone and diagnostics pages re-read the settings.
        _settingsPage.SettingsSaved += (_, _) =>
        {
            _phonePage.RefreshSettings();
            _diagnosticsPage.RefreshSettings();
        };
        _settingsPage.FactoryResetRequested += async (_, _) => await RunFactoryResetAsync();
        _diagnosticsPage.Initialize(_settings, _sipService);
        // The event may arrive off the UI thread; BeginInvoke posts the label update to the UI
        // thread without blocking the caller.
        _sipService.RegistrationChanged += (_, registered) =>
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SetRegistrationStatus(registered)));
                return;
            }
            SetRegistrationStatus(registered);
        };
        _sipService.IncomingCall += (_, caller) =>
        {
            // BeginInvoke on a disposed form would throw, so calls that arrive during shutdown are
            // dropped.
            if (IsDisposed || Disposing)
            {
                return;
            }

            // Always posted, even on the UI thread, so the SIP handler returns before the modal
            // dialog opens.
            BeginInvoke(new Action(async () => await HandleIncomingCallAsync(caller)));
        };

        var appIcon = BrandLoader.LoadAppIcon();
        if (appIcon is not null)
        {
            Icon = appIcon;
            // Cloned so that the form and the tray each hold their own Icon instance.
            notifyIcon.Icon = (Icon)appIcon.Clone();
        }
        else
        {
            notifyIcon.Icon = SystemIcons.Application;
        }
        ShowPage(_phonePage);
        SelectNav(btnPhone);
        // The label starts from the service's current state, since registration may change before
        // the first event arrives.
        SetRegistrationStatus(_sipService.IsRegistered);
        Shown += MainForm_Shown;
        Shown += (_, _) => ApplyRoundedCorners();
        // The window region must follow every size change, or the clipped shape would keep the old
        // dimensions.
        SizeChanged += (_, _) => ApplyRoundedCorners();
    }

    /// <summary>
    /// Brings the window back from the tray and lets the phone page prepare the call. If it returns
    /// false, no dialog is shown. A Yes result answers; every other result, including closing the
    /// dialog, rejects.
    /// </summary>
    private async Task HandleIncomingCallAsync(string caller)
    {
        // Restore window if it is hidden in the tray
        RestoreFromTray();
        ShowPage(_phonePage);
        SelectNav(btnPhone);

        var prepared = await _phonePage.PrepareIncomingCallAsync(caller);
        if (!prepared)
        {
            return;
        }

        using var incoming = new IncomingCallForm(caller);
        var result = incoming.ShowDialog(this);
        if (result == DialogResult.Yes)
        {
            await _phonePage.AnswerPendingIncomingAsync();
            return;
        }

        await _phonePage.RejectPendingIncomingAsync();
    }

    /// <summary>
    /// Being async void, it catches every exception itself and reports startup errors in a message
    /// box. It forces the window visible and shows the tray icon. The update check runs before
    /// auto-registration, so registration waits until any modal update dialog is closed, and it
    /// runs only when enabled in the settings and not already registered.
    /// </summary>
    private async void MainForm_Shown(object? sender, EventArgs e)
    {
        try
        {
            ShowInTaskbar = true;
            WindowState = FormWindowState.Normal;
            Show();
            Activate();
            BringToFront();
            notifyIcon.Visible = true;
            StartupLogger.Write("MainForm is visible.");

            // Give the user a chance to see the window before any update dialog.
            await Task.Delay(250);

            await CheckForUpdatesAsync();

            if (_settings.Sip.RegisterOnStartup && !_sipService.IsRegistered)
            {
                await _sipService.RegisterAsync(_settings.Sip);
            }
        }
        catch (Exception ex)
        {
            StartupLogger.WriteException("MainForm_Shown", ex);
            MessageBox.Show(this,
                $"MzansiCall encountered a startup error.{Environment.NewLine}{Environment.NewLine}{ex.Message}",
                "MzansiCall",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Failures are logged and swallowed, whether they come back as result.Error or as an
    /// exception, so a failed check never blocks startup. The dialog appears only when an update is
    /// available and its details are present.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            StartupLogger.Write($"Checking update API: {UpdateConfiguration.ManifestUrl}");

            // The dialog receives this service, so it is disposed only after ShowDialog returns.
            using var updateService = new UpdateService();

            var result =
                await updateService.CheckAsync();

            if (!string.IsNullOrWhiteSpace(result.Error))
            {
                StartupLogger.Write($"Update check failed: {result.Error}");
                return;
            }

            StartupLogger.Write(
                $"Update result: installed={result.InstalledVersion}; " +
                $"latest={result.LatestVersion}; " +
                $"available={result.UpdateAvailable}; " +
                $"mandatory={result.Mandatory}");

            if (result.UpdateAvailable && result.Update is not null)
            {
                using var updateForm =
                    new UpdateRequiredForm(
                        result,
                        updateService);

                var dialogResult =
                    updateForm.ShowDialog(this);

                StartupLogger.Write(
                    $"Update dialog result: {dialogResult}");

                if (result.Mandatory &&
                    dialogResult ==
                    DialogResult.Ignore)
                {
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            StartupLogger.WriteException(
                "CheckForUpdatesAsync",
                ex);
        }
    }

    /// <summary>
    /// Controls.Clear detaches the old page without disposing it, so the page objects can be
    /// reused. Layout is suspended so that the swap is laid out once, and then the new page gets
    /// focus.
    /// </summary>
    private void ShowPage(Control page)
    {
        pnlPageHost.SuspendLayout();
        pnlPageHost.Controls.Clear();
        page.Dock = DockStyle.Fill;
        pnlPageHost.Controls.Add(page);
        pnlPageHost.ResumeLayout();
        page.Focus();
    }

    /// <summary>
    /// Only buttons inside pnlNavigation are considered. Passing any other button leaves every
    /// navigation button unselected.
    /// </summary>
    private void SelectNav(Guna.UI2.WinForms.Guna2Button selected)
    {
        foreach (var control in pnlNavigation.Controls)
        {
            if (control is Guna.UI2.WinForms.Guna2Button button)
            {
                button.FillColor = ReferenceEquals(button, selected)
                    ? Theme.Accent
                    : Theme.Surface2;
            }
        }
    }

    /// <summary>
    /// Touches controls, so it must run on the UI thread; the RegistrationChanged handler marshals
    /// it there.
    /// </summary>
    private void SetRegistrationStatus(bool registered)
        {
            lblConnection.Text = registered ? "●  Registered" : "●  Offline";
            lblConnection.ForeColor = registered ? Theme.Success : Theme.Muted;
        }

        private void btnMenu_Click(object? sender, EventArgs e)
        {
            _sidebarCollapsed = !_sidebarCollapsed;
            ApplySidebarState();
        }

        /// <summary>
        /// Collapsing first leaves the maximized state, so the saved Bounds are normal-window
        /// bounds. Equal minimum and maximum sizes pin the window to 500×950. The final clamp keeps
        /// it inside the working area: with an area from 0 to 1920, Left=1700 and Width=500, Left
        /// becomes min(max(0,1700),1420)=1420. Expanding removes the size cap, restores the saved
        /// minimum size (or 1220×760 if none was saved), resets the navigation buttons and restores
        /// the saved bounds (or the default 1420×860). Both branches land on the phone page.
        /// </summary>
        private void ApplySidebarState()
        {
            if (_sidebarCollapsed)
            {
                if (WindowState == FormWindowState.Maximized)
                    WindowState = FormWindowState.Normal;

                _expandedBounds = Bounds;
                _expandedMinimumSize = MinimumSize;

                ShowPage(_phonePage);
                SelectNav(btnPhone);

                pnlSidebar.Visible = false;
                lblConnection.Visible = false;
                picCompactHeaderLogo.Visible = true;

                btnMaximize.Visible = false;
                btnMinimize.Visible = true;
                btnClose.Visible = true;
                pnlWindowControls.Width = 132;

                pnlWindowControls.BringToFront();

                btnMinimize.Location =
                    new Point(12, 18);

                btnClose.Location =
                    new Point(72, 18);

                btnMinimize.BringToFront();
                btnClose.BringToFront();

                pnlPageHost.Padding =
                    new Padding(18);

                MinimumSize = new Size(500, 950);
                MaximumSize = new Size(500, 950);

                ClientSize = new Size(500, 950);

                _phonePage.SetCompactMode(true);
                UpdateCompactHeaderBrandLayout();

                var area = Screen
                    .FromControl(this)
                    .WorkingArea;

                Left = Math.Min(
                    Math.Max(area.Left, Left),
                    area.Right - Width);

                Top = Math.Min(
                    Math.Max(area.Top, Top),
                    area.Bottom - Height);
            }
            else
            {
                _phonePage.SetCompactMode(false);

                MaximumSize = Size.Empty;

                MinimumSize =
                    _expandedMinimumSize.Width > 0
                        ? _expandedMinimumSize
                        : new Size(1220, 760);

                pnlSidebar.Visible = true;
                pnlSidebar.Width = 250;

                picSidebarLogo.Visible = true;
                picCollapsedBrand.Visible = false;
                picCompactHeaderLogo.Visible = false;

                lblVersion.Visible = true;

                pnlNavigation.Left = 18;
                pnlNavigation.Top = 146;
                pnlNavigation.Width = 214;

                ConfigureExpandedNav(btnPhone,
                    "☎    Phone");

                ConfigureExpandedNav(btnContacts,
                    "👥    Contacts");

                ConfigureExpandedNav(btnHistory,
                    "◷    Call History");

                ConfigureExpandedNav(btnSettings,
                    "⚙    Settings");

                ConfigureExpandedNav(btnDiagnostics,
                    "🛠    Diagnostics");

                lblConnection.Visible = true;

                btnMinimize.Visible = true;
                btnMaximize.Visible = true;
                btnClose.Visible = true;

                pnlWindowControls.Width = 196;

                btnMinimize.Location =
                    new Point(12, 18);

                btnMaximize.Location =
                    new Point(72, 18);

                btnClose.Location =
                    new Point(132, 18);

                pnlPageHost.Padding =
                    new Padding(28);

                if (_expandedBounds.Width > 0 &&
                    _expandedBounds.Height > 0)
                {
                    Bounds = _expandedBounds;
                }
                else
                {
                    ClientSize =
                        new Size(1420, 860);
                }

                ShowPage(_phonePage);
                SelectNav(btnPhone);
            }

            // The window size changed in either branch, so the rounded region is rebuilt.
            ApplyRoundedCorners();
        }

    private void ConfigureCollapsedNav(Guna.UI2.WinForms.Guna2Button button, string text)
    {
        button.Text = text;
        button.Width = 56;
        button.Left = 4;
        button.TextAlign = HorizontalAlignment.Center;
        button.Padding = new Padding(0);
        button.Font = Theme.Font(13F, FontStyle.Bold);
    }

    /// <summary>
    /// Restores the expanded width, alignment, padding and font set by ConfigureNav. The vertical
    /// position and colors are left untouched.
    /// </summary>
    private void ConfigureExpandedNav(Guna.UI2.WinForms.Guna2Button button, string text)
    {
        button.Text = text;
        button.Width = 214;
        button.Left = 0;
        button.TextAlign = HorizontalAlignment.Left;
        button.Padding = new Padding(10, 0, 0, 0);
        button.Font = Theme.Font(10F, FontStyle.Bold);
    }

    /// <summary>
    /// Centers the compact logo between the menu button and the window controls, with 20 px
    /// margins. With the menu button's Right at 62 and the 132 px control panel docked in a 500 px
    /// header (Left 368), the gap runs from 82 to 348, so x = 82 + (266-72)/2 = 179. If the gap is
    /// narrower than the logo, Math.Max pins the logo at the left boundary. It returns early while
    /// the logo is hidden because every Resize calls it.
    /// </summary>
    private void UpdateCompactHeaderBrandLayout()
    {
        if (!picCompactHeaderLogo.Visible)
        {
            return;
        }

        var leftBoundary =
            btnMenu.Right + 20;

        var rightBoundary =
            pnlWindowControls.Left - 20;

        const int logoWidth = 72;

        var availableWidth =
            rightBoundary - leftBoundary;

        var x =
            leftBoundary +
            Math.Max(
                0,
                (availableWidth - logoWidth) / 2);

        picCompactHeaderLogo.Location =
            new Point(x, 12);

        picCompactHeaderLogo.BringToFront();
        btnMenu.BringToFront();

        pnlWindowControls.BringToFront();
    }
    
	/// <summary>
	/// Clears the region when maximized so the window fills the screen. Otherwise it joins four 90°
	/// arcs clockwise from the top-left. Each arc uses a 48×48 box, giving 24 px corners, and the
	/// -1 keeps the right and bottom arcs within the last pixel column and row.
	/// </summary>
	private void ApplyRoundedCorners()
	{
		if (WindowState == FormWindowState.Maximized)
		{
			Region = null;
			return;
		}

		const int radius = 48;
		using var path = new System.Drawing.Drawing2D.GraphicsPath();
		path.StartFigure();
		path.AddArc(0, 0, radius, radius, 180, 90);
		path.AddArc(Width - radius - 1, 0, radius, radius, 270, 90);
		path.AddArc(Width - radius - 1, Height - radius - 1, radius, radius, 0, 90);
		path.AddArc(0, Height - radius - 1, radius, radius, 90, 90);
		path.CloseFigure();
		Region = new Region(path);
	}

    /// <summary>
    /// A minimize goes to the tray with a balloon instead of to the taskbar.
    /// </summary>
    private void MainForm_Resize(object? sender, EventArgs e)
    {
        UpdateCompactHeaderBrandLayout();
        
        if (WindowState == FormWindowState.Minimized)
        {
            MinimizeToTray(showBalloon: true);
        }
    }

    /// <summary>
    /// The tray icon stays visible because, once the window is hidden and off the taskbar, it is
    /// the only way back.
    /// </summary>
    private void MinimizeToTray(bool showBalloon)
    {
        Hide();
        ShowInTaskbar = false;
        notifyIcon.Visible = true;          // Show tray icon
        if (showBalloon)
        {
            notifyIcon.BalloonTipTitle = "MzansiCall";
            notifyIcon.BalloonTipText = "MzansiCall is still running in the system tray.";
            notifyIcon.ShowBalloonTip(1500);
        }
    }

    /// <summary>
    /// Used by the tray handlers and by incoming calls.
    /// </summary>
    private void RestoreFromTray()
    {
        Show();
        ShowInTaskbar = true;
        WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
        notifyIcon.Visible = true;
    }

    private void notifyIcon_DoubleClick(object? sender, EventArgs e)
    {
        RestoreFromTray();
    }

    private void trayOpen_Click(object? sender, EventArgs e)
    {
        RestoreFromTray();
    }

    /// <summary>
    /// Setting _allowExit makes FormClosing run the SIP disconnect before the window closes.
    /// </summary>
    private void trayExit_Click(object? sender, EventArgs e)
    {
        _allowExit = true;
        notifyIcon.Visible = false;
        Close();    // Will trigger FormClosing which disconnects SIP
    }

    /// <summary>
    /// Asks for confirmation first. SIP disconnect errors are swallowed so the local cleanup still
    /// runs. The ringtone is stopped before the data is deleted. If the reset throws, an error box
    /// is shown and the app keeps running; only success leads to a restart.
    /// </summary>
    private async Task RunFactoryResetAsync()
    {
        var confirm = MessageBox.Show(this,
            "This will permanently delete saved settings, SIP profiles, contacts, call history and recordings." +
            "\n\nContinue with factory reset?",
            "Clear Everything",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);

        if (confirm != DialogResult.Yes)
        {
            return;
        }

        try
        {
            await _sipService.DisconnectAsync(sendUnregister: true);
        }
        catch
        {
            // Continue with local cleanup even if SIP shutdown fails.
        }

        try
        {
            _ringtoneService.Stop();
            _factoryResetService.Reset();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                $"Factory reset failed:\n{ex.Message}",
                "MzansiCall",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return;
        }

        MessageBox.Show(this,
            "Everything has been cleared. MzansiCall will now restart.",
            "MzansiCall",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);

        // _allowExit is set so the close raised by Application.Restart is handled as a final exit,
        // and SIP was disconnected above. Environment.Exit then ends this process without waiting
        // for pending work.
        _allowExit = true;
        _sipDisconnected = true;
        notifyIcon.Visible = false;
        // With _sipDisconnected already true, the close raised here passes through FormClosing
        // without being cancelled.
        Application.Restart();
        Environment.Exit(0);
    }

    /// <summary>
    /// A user close, such as the close box, counts as a real exit.
    /// </summary>
    private async void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        if (!_allowExit && e.CloseReason == CloseReason.UserClosing)
        {
            _allowExit = true;
        }

        // Proper exit: clean up SIP. The close waits for the disconnect, then is made again.
        if (_allowExit && !_sipDisconnected)
        {
            // Cancel must be set before the first await, because the event args are read as soon
            // as the handler yields.
            e.Cancel = true;
            try
            {
                await _sipService.DisconnectAsync(sendUnregister: true);
            }
            catch
            {
                // ignore
            }
            _sipDisconnected = true;
            notifyIcon.Visible = false;
            // Posted rather than called, so the second Close runs after this handler has unwound
            // and passes because _sipDisconnected is now true.
            BeginInvoke(new Action(Close));
        }
    }

    /// <summary>
    /// Works in either layout, since the phone page is the one page compact mode shows.
    /// </summary>
    private void btnPhone_Click(object? sender, EventArgs e)
    {
        ShowPage(_phonePage);
        SelectNav(btnPhone);
    }

    /// <summary>
    /// Expands first when compact (which itself shows the phone page), then switches to contacts.
    /// </summary>
    private void btnContacts_Click(object? sender, EventArgs e)
    {
        if (_sidebarCollapsed)
        {
            _sidebarCollapsed = false;
            ApplySidebarState();
        }

        ShowPage(_contactsPage);
        SelectNav(btnContacts);
    }

    private void btnHistory_Click(object? sender, EventArgs e)
    {
        if (_sidebarCollapsed)
        {
            _sidebarCollapsed = false;
            ApplySidebarState();
        }

        // Reloaded each time it is opened, so calls made since the last visit appear.
        _historyPage.RefreshHistory();
        ShowPage(_historyPage);
        SelectNav(btnHistory);
    }

    private void btnSettings_Click(object? sender, EventArgs e)
    {
        if (_sidebarCollapsed)
        {
            _sidebarCollapsed = false;
            ApplySidebarState();
        }

        // Profiles are refreshed before the page is shown.
        _settingsPage.RefreshProfiles();
        ShowPage(_settingsPage);
        SelectNav(btnSettings);
    }

    private void btnDiagnostics_Click(object? sender, EventArgs e)
    {
        if (_sidebarCollapsed)
        {
            _sidebarCollapsed = false;
            ApplySidebarState();
        }

        // Re-reads the settings on every visit.
        _diagnosticsPage.RefreshSettings();
        ShowPage(_diagnosticsPage);
        SelectNav(btnDiagnostics);
    }

    /// <summary>
    /// The components container owns the tray icon, tray menu, borderless helper and drag helper;
    /// the child controls are disposed by base.Dispose.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// The control fields are assigned in InitializeComponent; null! only satisfies the nullable
    /// checks until then.
    /// </summary>
    private Guna.UI2.WinForms.Guna2Panel pnlHeader = null!;
    private Guna.UI2.WinForms.Guna2Panel pnlWindowControls = null!;
    private Guna.UI2.WinForms.Guna2Panel pnlSidebar = null!;
    private Guna.UI2.WinForms.Guna2Panel pnlNavigation = null!;
    private Panel pnlPageHost = null!;
    private Guna.UI2.WinForms.Guna2PictureBox picSidebarLogo = null!;
    private Guna.UI2.WinForms.Guna2PictureBox picCollapsedBrand = null!;
    private Guna.UI2.WinForms.Guna2PictureBox picCompactHeaderLogo = null!;
    private Guna.UI2.WinForms.Guna2Button btnMenu = null!;
    private Guna.UI2.WinForms.Guna2Button btnPhone = null!;
    private Guna.UI2.WinForms.Guna2Button btnContacts = null!;
    private Guna.UI2.WinForms.Guna2Button btnHistory = null!;
    private Guna.UI2.WinForms.Guna2Button btnSettings = null!;
    private Guna.UI2.WinForms.Guna2Button btnDiagnostics = null!;
    private Label lblConnection = null!;
    private Label lblVersion = null!;
    private Guna.UI2.WinForms.Guna2ControlBox btnMinimize = null!;
    private Guna.UI2.WinForms.Guna2ControlBox btnMaximize = null!;
    private Guna.UI2.WinForms.Guna2ControlBox btnClose = null!;
    private System.ComponentModel.IContainer components = null!;
    private NotifyIcon notifyIcon = null!;
    private Guna.UI2.WinForms.Guna2BorderlessForm borderlessForm = null!;
    private Guna.UI2.WinForms.Guna2DragControl dragControl = null!;
    private ContextMenuStrip trayMenu = null!;
    private ToolStripMenuItem trayOpen = null!;
    private ToolStripMenuItem trayExit = null!;
}
