/*
 * Settings screen that copies an AppSettings object into editors, lets the user change them, and
 * writes the values back into that same object before passing it to SettingsService.Save.
 * Initialize has to run after construction: the load, preview and save handlers return early while
 * the settings or services are still null. SIP profiles live in a name-sorted list that the
 * profile combo box mirrors item for item, so a selected index maps straight to a profile. Saving
 * raises SettingsSaved. Clear Everything only raises FactoryResetRequested and leaves the reset to
 * the handler.
 */
using MzansiCall.Models;
using MzansiCall.Services;
using MzansiCall.UI;
using System.Drawing;
using System.Windows.Forms;

namespace MzansiCall.Views;

public class SettingsPage : UserControl
{
    /// <summary>
    /// Created with the page rather than passed to Initialize, so the profile buttons use it even
    /// before the other services are set.
    /// </summary>
    private readonly SipProfileService _profileService = new();
    /// <summary>
    /// Refilled by RefreshProfiles in name order; entry i matches cmbProfiles item i, which
    /// SelectedProfile depends on.
    /// </summary>
    private readonly List<SipProfile> _profiles = [];
    /// <summary>
    /// Holds the object passed to Initialize; btnSaveSettings_Click writes the edited values into
    /// it before saving it.
    /// </summary>
    private AppSettings? _settings;
    private SettingsService? _settingsService;
    private RingtoneService? _ringtoneService;
    /// <summary>
    /// Disposed in Dispose together with the page.
    /// </summary>
    private System.ComponentModel.IContainer? components;
    private System.Windows.Forms.Label lblTitle;
    private System.Windows.Forms.Label lblSubtitle;
    private Guna.UI2.WinForms.Guna2Button btnSaveSettings;
    private Guna.UI2.WinForms.Guna2TabControl tabSettings;
    private System.Windows.Forms.TabPage tabAccount;
    private System.Windows.Forms.TabPage tabAudio;
    private System.Windows.Forms.TabPage tabCalls;
    private System.Windows.Forms.TabPage tabApplication;
    private Guna.UI2.WinForms.Guna2ComboBox cmbProfiles;
    private Guna.UI2.WinForms.Guna2Button btnLoadProfile;
    private Guna.UI2.WinForms.Guna2Button btnSaveProfile;
    private Guna.UI2.WinForms.Guna2Button btnDeleteProfile;
    private Guna.UI2.WinForms.Guna2TextBox txtAccountName;
    private Guna.UI2.WinForms.Guna2TextBox txtSipServer;
    private Guna.UI2.WinForms.Guna2TextBox txtSipProxy;
    private Guna.UI2.WinForms.Guna2TextBox txtUsername;
    private Guna.UI2.WinForms.Guna2TextBox txtDomain;
    private Guna.UI2.WinForms.Guna2TextBox txtLogin;
    private Guna.UI2.WinForms.Guna2TextBox txtPassword;
    private Guna.UI2.WinForms.Guna2ComboBox cmbTransport;
    private System.Windows.Forms.NumericUpDown numPort;
    private Guna.UI2.WinForms.Guna2TextBox txtInputDevice;
    private Guna.UI2.WinForms.Guna2TextBox txtOutputDevice;
    private Guna.UI2.WinForms.Guna2TextBox txtRingDevice;
    private Guna.UI2.WinForms.Guna2TextBox txtIncomingRingtone;
    private Guna.UI2.WinForms.Guna2TextBox txtRingbackTone;
    private Guna.UI2.WinForms.Guna2TextBox txtRecordingFolder;
    private Guna.UI2.WinForms.Guna2Button btnBrowseIncoming;
    private Guna.UI2.WinForms.Guna2Button btnBrowseRingback;
    private Guna.UI2.WinForms.Guna2Button btnPreview;
    private Guna.UI2.WinForms.Guna2Button btnOpenRecordings;
    private Guna.UI2.WinForms.Guna2CheckBox chkEcho;
    private Guna.UI2.WinForms.Guna2CheckBox chkNoise;
    private Guna.UI2.WinForms.Guna2CheckBox chkAgc;
    private Guna.UI2.WinForms.Guna2CheckBox chkAutoAnswer;
    private Guna.UI2.WinForms.Guna2CheckBox chkDnd;
    private Guna.UI2.WinForms.Guna2CheckBox chkPopup;
    private Guna.UI2.WinForms.Guna2CheckBox chkMinimizeTray;
    private Guna.UI2.WinForms.Guna2CheckBox chkRecordCalls;
    private Guna.UI2.WinForms.Guna2CheckBox chkRegisterStartup;
    private Guna.UI2.WinForms.Guna2TextBox txtStun;
    private Guna.UI2.WinForms.Guna2TextBox txtTurn;
    private Guna.UI2.WinForms.Guna2CheckBox chkIce;
    private Guna.UI2.WinForms.Guna2CheckBox chkKeepAlive;
    private Guna.UI2.WinForms.Guna2CheckBox chkStartWindows;
    private Guna.UI2.WinForms.Guna2CheckBox chkStartMinimized;
    private Guna.UI2.WinForms.Guna2Button btnCheckUpdates;
    private System.Windows.Forms.Label lblUpdateStatus;
    private Guna.UI2.WinForms.Guna2Button btnFactoryReset;
    /// <summary>
    /// Raised only after SettingsService.Save has returned without throwing.
    /// </summary>
    public event EventHandler? SettingsSaved;
    public event EventHandler? FactoryResetRequested;
    /// <summary>
    /// Builds every control; no stored values appear until Initialize is called.
    /// </summary>
    public SettingsPage() { InitializeComponent(); }

    /// <summary>
    /// Stores the services before loading, because LoadSettingsIntoUi reads _settings. The
    /// recording folder box shows AppStorage's folder, not a value from the settings.
    /// </summary>
    public void Initialize(AppSettings settings, SettingsService settingsService, RingtoneService ringtoneService)
    {
        _settings = settings;
        _settingsService = settingsService;
        _ringtoneService = ringtoneService;
        LoadSettingsIntoUi();
        RefreshProfiles();
        txtRecordingFolder.Text = AppStorage.RecordingsFolder;
    }

    /// <summary>
    /// Reloads from the profile service on every call. Clearing the combo resets its selection, so
    /// the first profile is selected whenever any exist.
    /// </summary>
    public void RefreshProfiles()
    {
        _profiles.Clear();
        _profiles.AddRange(_profileService.Load().OrderBy(p => p.Name));
        cmbProfiles.Items.Clear();
        foreach (var profile in _profiles) cmbProfiles.Items.Add(profile.Name);
        if (cmbProfiles.Items.Count > 0 && cmbProfiles.SelectedIndex < 0) cmbProfiles.SelectedIndex = 0;
    }

    private void LoadSettingsIntoUi()
    {
        if (_settings is null) return;
        ApplySipToUi(_settings.Sip);
        txtInputDevice.Text = _settings.Audio.InputDevice;
        txtOutputDevice.Text = _settings.Audio.OutputDevice;
        txtRingDevice.Text = _settings.Audio.RingDevice;
        txtIncomingRingtone.Text = _settings.Ringtones.IncomingRingtonePath;
        txtRingbackTone.Text = _settings.Ringtones.RingbackTonePath;
        chkEcho.Checked = _settings.Audio.EchoCancellation;
        chkNoise.Checked = _settings.Audio.NoiseSuppression;
        chkAgc.Checked = _settings.Audio.AutomaticGainControl;
        chkAutoAnswer.Checked = _settings.Calls.AutoAnswer;
        chkDnd.Checked = _settings.Calls.DoNotDisturb;
        chkPopup.Checked = _settings.Calls.ShowIncomingPopup;
        chkMinimizeTray.Checked = _settings.Calls.MinimizeToTray;
        chkRecordCalls.Checked = _settings.Calls.RecordCalls;
        chkRegisterStartup.Checked = _settings.Sip.RegisterOnStartup;
        txtStun.Text = _settings.Network.StunServer;
        txtTurn.Text = _settings.Network.TurnServer;
        chkIce.Checked = _settings.Network.UseIce;
        chkKeepAlive.Checked = _settings.Network.KeepAlive;
        chkStartWindows.Checked = _settings.Startup.StartWithWindows;
        chkStartMinimized.Checked = _settings.Startup.StartMinimized;
    }

    /// <summary>
    /// Shared by settings load and profile load, so both fill the same SIP editors.
    /// </summary>
    private void ApplySipToUi(SipSettings sip)
    {
        txtAccountName.Text = sip.AccountName;
        txtSipServer.Text = sip.SipServer;
        txtSipProxy.Text = sip.SipProxy;
        txtUsername.Text = sip.Username;
        txtDomain.Text = sip.Domain;
        txtLogin.Text = sip.Login;
        txtPassword.Text = sip.Password;
        cmbTransport.SelectedItem = sip.Transport;
        // NumericUpDown throws when Value is outside its range, so the stored port is clamped to
        // 1–65535; for example a stored 0 shows as 1 and 70000 as 65535.
        numPort.Value = Math.Clamp(sip.Port, (int)numPort.Minimum, (int)numPort.Maximum);
    }

    /// <summary>
    /// Returns a new SipSettings, so a saved profile and the live settings never share one
    /// instance. Text fields are trimmed but the password is kept as typed. With no transport
    /// selected it falls back to "UDP". Registration expiry has no editor, so it is carried over
    /// from the current settings, or 600 before Initialize.
    /// </summary>
    private SipSettings ReadSipFromUi()
        => new()
        {
            AccountName = txtAccountName.Text.Trim(),
            SipServer = txtSipServer.Text.Trim(),
            SipProxy = txtSipProxy.Text.Trim(),
            Username = txtUsername.Text.Trim(),
            Domain = txtDomain.Text.Trim(),
            Login = txtLogin.Text.Trim(),
            Password = txtPassword.Text,
            Transport = cmbTransport.SelectedItem?.ToString() ?? "UDP",
            Port = (int)numPort.Value,
            RegistrationExpirySeconds = _settings?.Sip.RegistrationExpirySeconds ?? 600,
            RegisterOnStartup = chkRegisterStartup.Checked
        };

    /// <summary>
    /// Checks both bounds, returning null when nothing is selected or the index falls past the
    /// list.
    /// </summary>
    private SipProfile? SelectedProfile()
        => cmbProfiles.SelectedIndex >= 0 && cmbProfiles.SelectedIndex < _profiles.Count
            ? _profiles[cmbProfiles.SelectedIndex] : null;

    /// <summary>
    /// Asks for a name, prefilled with the account name or "SIP Profile". Names match
    /// case-insensitively, so saving "home" over an existing "Home" reuses that profile object and
    /// renames it to the new casing instead of creating a second one.
    /// </summary>
    private void btnSaveProfile_Click(object? sender, EventArgs e)
    {
        using var dialog = new ProfileNameForm(string.IsNullOrWhiteSpace(txtAccountName.Text) ? "SIP Profile" : txtAccountName.Text.Trim());
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
        var name = dialog.ProfileName;
        var profile = _profiles.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? new SipProfile();
        profile.Name = name;
        profile.UpdatedAt = DateTime.Now;
        profile.Sip = ReadSipFromUi();
        _profileService.Upsert(profile);
        RefreshProfiles();
        // RefreshProfiles selects the first item, so the just-saved name is reselected by exact
        // string match.
        var index = cmbProfiles.Items.IndexOf(name);
        if (index >= 0) cmbProfiles.SelectedIndex = index;
    }

    /// <summary>
    /// Only fills the editors; nothing is persisted until Save Settings or Save Profile.
    /// </summary>
    private void btnLoadProfile_Click(object? sender, EventArgs e)
    {
        var profile = SelectedProfile();
        if (profile != null) ApplySipToUi(profile.Sip);
    }

    /// <summary>
    /// Deletes by Id after a Yes answer; the refresh then selects the first remaining profile, if
    /// any.
    /// </summary>
    private void btnDeleteProfile_Click(object? sender, EventArgs e)
    {
        var profile = SelectedProfile();
        if (profile is null) return;
        if (MessageBox.Show(this, $"Delete SIP profile '{profile.Name}'?", "MzansiCall",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _profileService.Delete(profile.Id);
        RefreshProfiles();
    }

    private void btnBrowseIncoming_Click(object? sender, EventArgs e) => BrowseAudio(txtIncomingRingtone);
    private void btnBrowseRingback_Click(object? sender, EventArgs e) => BrowseAudio(txtRingbackTone);

    /// <summary>
    /// Writes the path only on OK, so cancelling keeps the current text.
    /// </summary>
    private void BrowseAudio(Guna.UI2.WinForms.Guna2TextBox target)
    {
        using var dialog = new OpenFileDialog { Filter = "Audio files|*.wav;*.mp3;*.wma;*.aiff|All files|*.*", Title = "Choose audio file" };
        if (dialog.ShowDialog(this) == DialogResult.OK) target.Text = dialog.FileName;
    }

    /// <summary>
    /// Toggles playback, and the button caption follows the new state. It plays the path in the
    /// text box, so an unsaved choice can be previewed, at the volume from the stored settings. If
    /// Play or Stop throws, the message is shown and the caption stays as it was.
    /// </summary>
    private void btnPreview_Click(object? sender, EventArgs e)
    {
        if (_ringtoneService is null || _settings is null) return;
        try
        {
            if (_ringtoneService.IsPlaying)
            {
                _ringtoneService.Stop();
                btnPreview.Text = "Preview Ringtone";
            }
            else
            {
                _ringtoneService.Play(txtIncomingRingtone.Text.Trim(), _settings.Ringtones.RingtoneVolume);
                btnPreview.Text = "Stop Preview";
            }
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Ringtone", MessageBoxButtons.OK, MessageBoxIcon.Information); }
    }

    /// <summary>
    /// Creates the folders first so the shell has a folder to open; UseShellExecute lets the shell
    /// open a folder path rather than trying to run it as a program.
    /// </summary>
    private void btnOpenRecordings_Click(object? sender, EventArgs e)
    {
        AppStorage.EnsureFolders();
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppStorage.RecordingsFolder) { UseShellExecute = true });
    }

    /// <summary>
    /// Does nothing before Initialize. Copies every editor into its settings section, trimming text
    /// boxes. The recording folder always comes from AppStorage, and the theme and accent are
    /// always set to Dark and Red. SettingsSaved and the confirmation appear only if Save does not
    /// throw.
    /// </summary>
    private void btnSaveSettings_Click(object? sender, EventArgs e)
    {
        if (_settings is null || _settingsService is null) return;
        _settings.Sip = ReadSipFromUi();
        _settings.Audio.InputDevice = txtInputDevice.Text.Trim();
        _settings.Audio.OutputDevice = txtOutputDevice.Text.Trim();
        _settings.Audio.RingDevice = txtRingDevice.Text.Trim();
        _settings.Audio.EchoCancellation = chkEcho.Checked;
        _settings.Audio.NoiseSuppression = chkNoise.Checked;
        _settings.Audio.AutomaticGainControl = chkAgc.Checked;
        _settings.Ringtones.IncomingRingtonePath = txtIncomingRingtone.Text.Trim();
        _settings.Ringtones.RingbackTonePath = txtRingbackTone.Text.Trim();
        _settings.Calls.AutoAnswer = chkAutoAnswer.Checked;
        _settings.Calls.DoNotDisturb = chkDnd.Checked;
        _settings.Calls.ShowIncomingPopup = chkPopup.Checked;
        _settings.Calls.MinimizeToTray = chkMinimizeTray.Checked;
        _settings.Calls.RecordCalls = chkRecordCalls.Checked;
        _settings.Calls.RecordingFolder = AppStorage.RecordingsFolder;
        _settings.Network.StunServer = txtStun.Text.Trim();
        _settings.Network.TurnServer = txtTurn.Text.Trim();
        _settings.Network.UseIce = chkIce.Checked;
        _settings.Network.KeepAlive = chkKeepAlive.Checked;
        _settings.Startup.StartWithWindows = chkStartWindows.Checked;
        _settings.Startup.StartMinimized = chkStartMinimized.Checked;
        _settings.Appearance.Theme = "Dark";
        _settings.Appearance.Accent = "Red";
        _settingsService.Save(_settings);
        SettingsSaved?.Invoke(this, EventArgs.Empty);
        MessageBox.Show(this, "Settings saved successfully.", "MzansiCall", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Disables the button while the check runs so a second click cannot start an overlapping
    /// check. There are three outcomes: an error string, no update, or an update shown in a dialog.
    /// Exceptions get the same failed status as an error result.
    /// </summary>
    private async void btnCheckUpdates_Click(object? sender, EventArgs e)
    {
        btnCheckUpdates.Enabled = false;
        btnCheckUpdates.Text = "Checking...";
        lblUpdateStatus.Text = "Contacting update server...";
        lblUpdateStatus.ForeColor = Theme.Muted;
        try
        {
            using var updateService = new UpdateService();
            // Awaiting on the UI thread lets the labels be updated directly afterwards.
            var result = await updateService.CheckAsync();
            if (!string.IsNullOrWhiteSpace(result.Error))
            {
                lblUpdateStatus.Text = "Update check failed";
                lblUpdateStatus.ForeColor = Theme.Danger;
                MessageBox.Show(this,
                    "The update server could not be checked." + Environment.NewLine + Environment.NewLine + result.Error,
                    "MzansiCall Updates", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!result.UpdateAvailable || result.Update is null)
            {
                // ToString(3) shows major.minor.build, for example "Version 1.4.2".
                lblUpdateStatus.Text = "You're up to date • Version " + result.InstalledVersion.ToString(3);
                lblUpdateStatus.ForeColor = Theme.Success;
                MessageBox.Show(this,
                    "MzansiCall is up to date." + Environment.NewLine + Environment.NewLine + "Installed version: " + result.InstalledVersion.ToString(3),
                    "No Updates Available", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            lblUpdateStatus.Text = "Update available • Version " + result.Update.LatestVersion;
            lblUpdateStatus.ForeColor = Theme.Accent;
            // The dialog gets the same service, which is disposed only when the try block ends,
            // after the dialog has closed.
            using var updateForm = new UpdateRequiredForm(result, updateService);
            updateForm.ShowDialog(FindForm());
        }
        catch (Exception ex)
        {
            lblUpdateStatus.Text = "Update check failed";
            lblUpdateStatus.ForeColor = Theme.Danger;
            MessageBox.Show(this, ex.Message, "MzansiCall Updates", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // Runs on every path, including the early returns, so the button is always restored.
            btnCheckUpdates.Enabled = true;
            btnCheckUpdates.Text = "Check for Updates";
        }
    }

    /// <summary>
    /// The reset itself happens in whoever handles the event; the page clears nothing.
    /// </summary>
    private void btnFactoryReset_Click(object? sender, EventArgs e)
        => FactoryResetRequested?.Invoke(this, EventArgs.Empty);

    protected override void Dispose(bool disposing)
    {
        // Disposes the component container along with the page.
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }
    /// <summary>
    /// Creates every control before layout starts. Layout is suspended while positions, styles and
    /// click handlers are set, then resumed once at the end. Tabs appear in the order they are
    /// added: SIP &amp; Profiles, Audio &amp; Recordings, Calls &amp; Network, Application. Each
    /// editor's label is placed with AddEditor.
    /// </summary>
    private void InitializeComponent()
{
components = new System.ComponentModel.Container();
lblTitle = new System.Windows.Forms.Label();
lblSubtitle = new System.Windows.Forms.Label();
btnSaveSettings = NewAccentButton("Save Settings");
tabSettings = new Guna.UI2.WinForms.Guna2TabControl();
tabAccount = new System.Windows.Forms.TabPage();
tabAudio = new System.Windows.Forms.TabPage();
tabCalls = new System.Windows.Forms.TabPage();
tabApplication = new System.Windows.Forms.TabPage();
cmbProfiles = NewCombo();
btnLoadProfile = NewDarkButton("Load");
btnSaveProfile = NewAccentButton("Save Profile");
btnDeleteProfile = NewDarkButton("Delete");
txtAccountName = NewEditor();
txtSipServer = NewEditor();
txtSipProxy = NewEditor();
txtUsername = NewEditor();
txtDomain = NewEditor();
txtLogin = NewEditor();
txtPassword = NewEditor();
txtPassword.PasswordChar = '●';
cmbTransport = new Guna.UI2.WinForms.Guna2ComboBox();
numPort = new System.Windows.Forms.NumericUpDown();
txtInputDevice = NewEditor();
txtOutputDevice = NewEditor();
txtRingDevice = NewEditor();
txtIncomingRingtone = NewEditor();
txtRingbackTone = NewEditor();
txtRecordingFolder = NewEditor();
txtRecordingFolder.ReadOnly = true;
btnBrowseIncoming = NewDarkButton("Browse");
btnBrowseRingback = NewDarkButton("Browse");
btnPreview = NewAccentButton("Preview Ringtone");
btnOpenRecordings = NewDarkButton("Open Folder");
chkEcho = NewCheck("Echo cancellation");
chkNoise = NewCheck("Noise suppression");
chkAgc = NewCheck("Automatic gain control");
chkAutoAnswer = NewCheck("Auto answer");
chkDnd = NewCheck("Do Not Disturb");
chkPopup = NewCheck("Incoming call popup");
chkMinimizeTray = NewCheck("Minimize to tray");
chkRecordCalls = NewCheck("Record calls");
chkRegisterStartup = NewCheck("Register on startup");
txtStun = NewEditor();
txtTurn = NewEditor();
chkIce = NewCheck("Use ICE");
chkKeepAlive = NewCheck("SIP Keep Alive");
chkStartWindows = NewCheck("Start with Windows");
chkStartMinimized = NewCheck("Start minimized");
btnCheckUpdates = NewAccentButton("Check for Updates");
lblUpdateStatus = new System.Windows.Forms.Label();
btnFactoryReset = NewDangerButton("Clear Everything");
SuspendLayout();
AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
BackColor = Theme.Background;
Size = new System.Drawing.Size(1110, 720);
SetLabel(lblTitle, "Settings", 0, 0, 22f, true, Theme.Text);
SetLabel(lblSubtitle, "Manage SIP profiles, audio, calls, recordings and application data.", 2, 50, 9.5f, false, Theme.Muted);
btnSaveSettings.Location = new System.Drawing.Point(920, 6);
btnSaveSettings.Size = new System.Drawing.Size(190, 44);
btnSaveSettings.Click += btnSaveSettings_Click;
tabSettings.Location = new System.Drawing.Point(0, 104);
tabSettings.Size = new System.Drawing.Size(1110, 612);
tabSettings.ItemSize = new System.Drawing.Size(190, 46);
tabSettings.TabButtonIdleState.FillColor = Theme.Surface;
tabSettings.TabButtonIdleState.ForeColor = Theme.Muted;
tabSettings.TabButtonHoverState.FillColor = Theme.Surface2;
tabSettings.TabButtonSelectedState.FillColor = Theme.Accent;
tabSettings.TabButtonSelectedState.ForeColor = System.Drawing.Color.White;
tabSettings.TabMenuBackColor = Theme.Background;
tabSettings.TabMenuOrientation = Guna.UI2.WinForms.TabMenuOrientation.VerticalLeft;

ConfigureTab(tabAccount, "SIP & Profiles");
ConfigureTab(tabAudio, "Audio & Recordings");
ConfigureTab(tabCalls, "Calls & Network");
ConfigureTab(tabApplication, "Application");
tabSettings.Controls.Add(tabAccount);
tabSettings.Controls.Add(tabAudio);
tabSettings.Controls.Add(tabCalls);
tabSettings.Controls.Add(tabApplication);

// SIP
tabAccount.Controls.Add(MakeLabel("Saved SIP profiles", 42, 26, 9f, true, Theme.Muted));
cmbProfiles.Location = new System.Drawing.Point(42, 54);
cmbProfiles.Size = new System.Drawing.Size(380, 40);
btnLoadProfile.Location = new System.Drawing.Point(440, 54);
btnLoadProfile.Size = new System.Drawing.Size(110, 40);
btnLoadProfile.Click += btnLoadProfile_Click;
btnSaveProfile.Location = new System.Drawing.Point(568, 54);
btnSaveProfile.Size = new System.Drawing.Size(150, 40);
btnSaveProfile.Click += btnSaveProfile_Click;
btnDeleteProfile.Location = new System.Drawing.Point(736, 54);
btnDeleteProfile.Size = new System.Drawing.Size(118, 40);
btnDeleteProfile.Click += btnDeleteProfile_Click;
tabAccount.Controls.AddRange(new Control[] { cmbProfiles, btnLoadProfile, btnSaveProfile, btnDeleteProfile });
AddEditor(tabAccount, "Account Name", txtAccountName, 42, 132, 438);
AddEditor(tabAccount, "SIP Server", txtSipServer, 566, 132, 438);
AddEditor(tabAccount, "SIP Proxy", txtSipProxy, 42, 228, 438);
AddEditor(tabAccount, "Username", txtUsername, 566, 228, 438);
AddEditor(tabAccount, "Domain", txtDomain, 42, 324, 438);
AddEditor(tabAccount, "Login", txtLogin, 566, 324, 438);
AddEditor(tabAccount, "Password", txtPassword, 42, 420, 438);
tabAccount.Controls.Add(MakeLabel("Transport", 566, 420, 8.5f, true, Theme.Muted));
cmbTransport.Location = new System.Drawing.Point(566, 448);
cmbTransport.Size = new System.Drawing.Size(240, 40);
cmbTransport.BorderRadius = 10;
cmbTransport.FillColor = Theme.Background;
cmbTransport.BorderColor = Theme.Border;
cmbTransport.ForeColor = Theme.Text;
cmbTransport.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
cmbTransport.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
cmbTransport.ItemHeight = 30;
cmbTransport.Items.Clear();
cmbTransport.Items.AddRange(new object[] { "UDP", "TCP", "TLS", "WSS" });
tabAccount.Controls.Add(cmbTransport);
tabAccount.Controls.Add(MakeLabel("SIP Port", 830, 420, 8.5f, true, Theme.Muted));
numPort.Location = new System.Drawing.Point(830, 452);
numPort.Size = new System.Drawing.Size(174, 34);
numPort.Minimum = 1; numPort.Maximum = 65535; numPort.Value = 5060;
numPort.BackColor = Theme.Background; numPort.ForeColor = Theme.Text;
tabAccount.Controls.Add(numPort);

// Audio
AddEditor(tabAudio, "Microphone", txtInputDevice, 34, 34, 470);
AddEditor(tabAudio, "Speaker", txtOutputDevice, 540, 34, 470);
AddEditor(tabAudio, "Ring Device", txtRingDevice, 34, 120, 470);
AddEditor(tabAudio, "Incoming Ringtone", txtIncomingRingtone, 540, 120, 360);
btnBrowseIncoming.Location = new System.Drawing.Point(914, 148);
btnBrowseIncoming.Size = new System.Drawing.Size(96, 42);
btnBrowseIncoming.Click += btnBrowseIncoming_Click;
tabAudio.Controls.Add(btnBrowseIncoming);
AddEditor(tabAudio, "Ringback Tone", txtRingbackTone, 34, 206, 360);
btnBrowseRingback.Location = new System.Drawing.Point(408, 234);
btnBrowseRingback.Size = new System.Drawing.Size(96, 42);
btnBrowseRingback.Click += btnBrowseRingback_Click;
tabAudio.Controls.Add(btnBrowseRingback);
btnPreview.Location = new System.Drawing.Point(540, 234);
btnPreview.Size = new System.Drawing.Size(180, 42);
btnPreview.Click += btnPreview_Click;
tabAudio.Controls.Add(btnPreview);
chkEcho.Location = new System.Drawing.Point(540, 316);
chkNoise.Location = new System.Drawing.Point(540, 358);
chkAgc.Location = new System.Drawing.Point(540, 400);
tabAudio.Controls.AddRange(new Control[] { chkEcho, chkNoise, chkAgc });
tabAudio.Controls.Add(MakeLabel("Call Recordings", 34, 326, 12f, true, Theme.Text));
tabAudio.Controls.Add(MakeLabel("Recordings are linked to individual calls in Call History.", 34, 354, 8.8f, false, Theme.Muted));
txtRecordingFolder.Location = new System.Drawing.Point(34, 388);
txtRecordingFolder.Size = new System.Drawing.Size(360, 42);
tabAudio.Controls.Add(txtRecordingFolder);
btnOpenRecordings.Location = new System.Drawing.Point(408, 388);
btnOpenRecordings.Size = new System.Drawing.Size(132, 42);
btnOpenRecordings.Click += btnOpenRecordings_Click;
tabAudio.Controls.Add(btnOpenRecordings);

// Calls
chkAutoAnswer.Location = new System.Drawing.Point(34, 42);
chkDnd.Location = new System.Drawing.Point(34, 88);
chkPopup.Location = new System.Drawing.Point(34, 134);
chkMinimizeTray.Location = new System.Drawing.Point(34, 180);
chkRecordCalls.Location = new System.Drawing.Point(34, 226);
chkRegisterStartup.Location = new System.Drawing.Point(34, 272);
tabCalls.Controls.AddRange(new Control[] { chkAutoAnswer, chkDnd, chkPopup, chkMinimizeTray, chkRecordCalls, chkRegisterStartup });
AddEditor(tabCalls, "STUN Server", txtStun, 540, 34, 470);
AddEditor(tabCalls, "TURN Server", txtTurn, 540, 124, 470);
chkIce.Location = new System.Drawing.Point(540, 230);
chkKeepAlive.Location = new System.Drawing.Point(540, 278);
tabCalls.Controls.AddRange(new Control[] { chkIce, chkKeepAlive });

// Application
tabApplication.Controls.Add(MakeLabel("Startup", 34, 34, 15f, true, Theme.Text));
chkStartWindows.Location = new System.Drawing.Point(34, 82);
chkStartMinimized.Location = new System.Drawing.Point(34, 128);
tabApplication.Controls.AddRange(new Control[] { chkStartWindows, chkStartMinimized });
var updateCard = new Guna.UI2.WinForms.Guna2Panel(){Location=new System.Drawing.Point(34,196),Size=new System.Drawing.Size(450,230),BorderRadius=16,FillColor=Theme.Surface2,BorderColor=Theme.Danger,BorderThickness=1};
updateCard.Controls.Add(MakeLabel("Software Updates", 24, 22, 15f, true, Theme.Text));
updateCard.Controls.Add(MakeLabel("Check the Northwind Labs update server for a newer release.", 24, 62, 8.8f, false, Theme.Muted));
lblUpdateStatus.AutoSize=true; lblUpdateStatus.BackColor=System.Drawing.Color.Transparent;
lblUpdateStatus.Location=new System.Drawing.Point(24,102); lblUpdateStatus.Text="Current version: 1.0.0";
lblUpdateStatus.Font=Theme.Font(8.8f,System.Drawing.FontStyle.Bold); lblUpdateStatus.ForeColor=Theme.Muted;
btnCheckUpdates.Location=new System.Drawing.Point(24,150); btnCheckUpdates.Size=new System.Drawing.Size(190,46);
btnCheckUpdates.Click+=btnCheckUpdates_Click;
updateCard.Controls.Add(lblUpdateStatus); updateCard.Controls.Add(btnCheckUpdates);
tabApplication.Controls.Add(updateCard);
var resetCard = new Guna.UI2.WinForms.Guna2Panel(){Location=new System.Drawing.Point(540,196),Size=new System.Drawing.Size(470,230),BorderRadius=16,FillColor=Theme.Surface2,BorderColor=Theme.Danger,BorderThickness=1};
resetCard.Controls.Add(MakeLabel("Factory Reset", 24, 22, 15f, true, Theme.Text));
resetCard.Controls.Add(MakeLabel("Clear Everything permanently removes settings, SIP profiles,", 24, 62, 8.8f, false, Theme.Muted));
resetCard.Controls.Add(MakeLabel("contacts, call history and recordings, then restarts the app.", 24, 86, 8.8f, false, Theme.Muted));
btnFactoryReset.Location = new System.Drawing.Point(24, 150);
btnFactoryReset.Size = new System.Drawing.Size(190, 46);
btnFactoryReset.Click += btnFactoryReset_Click;
resetCard.Controls.Add(btnFactoryReset);
tabApplication.Controls.Add(resetCard);
var credits=MakeLabel("MzansiCall  •  Developed by Northwind Labs",34,526,8.7f,false,Theme.Muted);
credits.AutoSize=true; credits.BackColor=System.Drawing.Color.Transparent;
tabApplication.Controls.Add(credits);

Controls.Add(lblTitle); Controls.Add(lblSubtitle); Controls.Add(btnSaveSettings); Controls.Add(tabSettings);
ResumeLayout(false); PerformLayout();
}

/// <summary>
/// Gives each tab its caption and the surface colours used across the page.
/// </summary>
private void ConfigureTab(TabPage tab, string text)
{
    tab.Text = text;
    tab.BackColor = Theme.Surface;
    tab.ForeColor = Theme.Text;
}
/// <summary>
/// Rounded text box whose border switches to the accent colour while focused.
/// </summary>
private Guna.UI2.WinForms.Guna2TextBox NewEditor()
    => new() { BorderRadius = 10, FillColor = Theme.Background, BorderColor = Theme.Border, FocusedState = { BorderColor = Theme.Accent }, ForeColor = Theme.Text };

/// <summary>
/// Places the caption at (x, y) and the input 28 pixels below it at the given width and a height of
/// 42; for example y = 132 puts the input at 160.
/// </summary>
private void AddEditor(Control parent, string label, Guna.UI2.WinForms.Guna2TextBox input, int x, int y, int width)
{
    parent.Controls.Add(MakeLabel(label, x, y, 8.5f, true, Theme.Muted));
    input.Location = new System.Drawing.Point(x, y + 28); input.Size = new System.Drawing.Size(width, 42);
    parent.Controls.Add(input);
}

/// <summary>
/// Auto-sized check box that fills with the accent colour when checked.
/// </summary>
private Guna.UI2.WinForms.Guna2CheckBox NewCheck(string text)
    => new()
    {
        AutoSize = true,
        Text = text,
        BackColor = Color.Transparent,
        ForeColor = Theme.Text,
        Font = Theme.Font(9.5f, FontStyle.Regular),
        CheckedState = { FillColor = Theme.Accent, BorderColor = Theme.Accent },
        UncheckedState = { BorderColor = Theme.Border }
    };

/// <summary>
/// Filled accent button with white bold text, used for the primary actions.
/// </summary>
private Guna.UI2.WinForms.Guna2Button NewAccentButton(string text)
    => new()
    {
        Text = text,
        BackColor = Color.Transparent,
        UseTransparentBackground = true,
        BorderRadius = 11,
        FillColor = Theme.Accent,
        HoverState = { FillColor = Theme.AccentHover },
        ForeColor = Color.White,
        Font = Theme.Font(9.5f, FontStyle.Bold)
    };

/// <summary>
/// Surface-coloured button for secondary actions such as Load, Delete and Browse.
/// </summary>
private Guna.UI2.WinForms.Guna2Button NewDarkButton(string text)
    => new()
    {
        Text = text,
        BackColor = Color.Transparent,
        UseTransparentBackground = true,
        BorderRadius = 11,
        FillColor = Theme.Surface2,
        HoverState = { FillColor = Theme.Surface3 },
        ForeColor = Theme.Text,
        Font = Theme.Font(9.5f, FontStyle.Bold)
    };

/// <summary>
/// Drop-down-list combo box, so only listed profile names can be chosen, with owner-drawn themed
/// items.
/// </summary>
private Guna.UI2.WinForms.Guna2ComboBox NewCombo()
{
    var combo = new Guna.UI2.WinForms.Guna2ComboBox
    {
        BorderRadius = 10,
        FillColor = Theme.Background,
        BorderColor = Theme.Border,
        ForeColor = Theme.Text,
        DrawMode = DrawMode.OwnerDrawFixed,
        DropDownStyle = ComboBoxStyle.DropDownList
    };
    combo.ItemHeight = 30;
    combo.Font = Theme.Font(9.5f, FontStyle.Regular);
    combo.ItemsAppearance.BackColor = Theme.Surface2;
    combo.ItemsAppearance.ForeColor = Theme.Text;
    combo.ItemsAppearance.SelectedBackColor = Theme.Accent;
    combo.ItemsAppearance.SelectedForeColor = Color.White;
    return combo;
}

/// <summary>
/// Danger-coloured button, used only for Clear Everything.
/// </summary>
private Guna.UI2.WinForms.Guna2Button NewDangerButton(string text) => new(){Text=text,BackColor=System.Drawing.Color.Transparent,UseTransparentBackground=true,BorderRadius=11,FillColor=Theme.Danger,HoverState={FillColor=Theme.AccentHover},ForeColor=System.Drawing.Color.White,Font=Theme.Font(9.5f,System.Drawing.FontStyle.Bold)};
/// <summary>
/// Creates a new auto-sized transparent label at a given position; bold selects FontStyle.Bold,
/// otherwise Regular.
/// </summary>
private System.Windows.Forms.Label MakeLabel(string text,int x,int y,float size,bool bold,System.Drawing.Color color) => new(){Text=text,AutoSize=true,BackColor=System.Drawing.Color.Transparent,Location=new System.Drawing.Point(x,y),Font=Theme.Font(size,bold?System.Drawing.FontStyle.Bold:System.Drawing.FontStyle.Regular),ForeColor=color};
/// <summary>
/// Applies the same styling as MakeLabel to an existing label field instead of creating one.
/// </summary>
private void SetLabel(System.Windows.Forms.Label label,string text,int x,int y,float size,bool bold,System.Drawing.Color color){label.Text=text;label.AutoSize=true;label.BackColor=System.Drawing.Color.Transparent;label.Location=new System.Drawing.Point(x,y);label.Font=Theme.Font(size,bold?System.Drawing.FontStyle.Bold:System.Drawing.FontStyle.Regular);label.ForeColor=color;}
}
