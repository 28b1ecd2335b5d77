/*
 * Shows an available update built from an UpdateCheckResult: installed and new versions, download
 * size and bulleted release notes. Clicking update downloads through UpdateService, shows progress
 * on a bar, then passes the downloaded result to LaunchUpdaterAndExit. A cancelled or failed
 * download shows a message and enables the buttons again. When the update is mandatory, the later
 * button is hidden and a user close is refused unless DialogResult is OK.
 */
using Guna.UI2.WinForms;
using MzansiCall.Models;
using MzansiCall.Services;
using MzansiCall.UI;
using System.Linq;

namespace MzansiCall;

public class UpdateRequiredForm : Form
{
    private readonly UpdateInfo _update;
    private readonly UpdateService _updateService;
    private CancellationTokenSource? _downloadCancellation;

    private System.ComponentModel.IContainer components = null!;
    private Guna2Panel pnlCard = null!;
    private Guna2CircleButton iconUpdate = null!;
    private Label lblBrand = null!;
    private Label lblTitle = null!;
    private Label lblRequired = null!;
    private Label lblCurrentVersion = null!;
    private Label lblNewVersion = null!;
    private Label lblChanges = null!;
    private Label lblProgress = null!;
    private Label lblError = null!;
    private TextBox txtReleaseNotes = null!;
    private Guna2Panel pnlProgress = null!;
    private Guna2ProgressBar progressBar = null!;
    private Guna2Button btnLater = null!;
    private Guna2Button btnUpdate = null!;
    private Guna2BorderlessForm borderlessForm = null!;
    private Guna2DragControl dragControl = null!;

    public UpdateRequiredForm(UpdateCheckResult result, UpdateService updateService)
    {
        InitializeComponent();

        // Throws when the result carries no update, so later members use _update without null
        // checks.
        _update = result.Update ?? throw new ArgumentException("Update information is required.", nameof(result));
        _updateService = updateService;

        var icon = MzansiCall.UI.BrandLoader.LoadAppIcon();
        if (icon is not null) Icon = icon;

        lblCurrentVersion.Text = $"Installed version: {result.InstalledVersion}";
        lblNewVersion.Text = $"New version: {_update.LatestVersion}";
        if (_update.FileSize > 0)
        {
            // Bytes to mebibytes: 15,728,640 bytes / 1024 / 1024 = 15.0, shown as "  •  15.0 MB";
            // a size of zero or less adds nothing.
            var mb = _update.FileSize / 1024.0 / 1024.0;
            lblNewVersion.Text += $"  •  {mb:0.0} MB";
        }

        lblRequired.Text = result.Mandatory
            ? "This update is required before you can continue."
            : "A new MzansiCall version is available.";

        // Only optional updates offer the later button, which leaves update as the only way
        // forward for a mandatory one.
        btnLater.Visible = !result.Mandatory;
        BuildReleaseNotes();

        Shown += (_, _) =>
        {
            Activate();
            BringToFront();
        };
    }

    private void BuildReleaseNotes()
    {
        txtReleaseNotes.Clear();
        // An empty notes list gets a generic line instead of an empty box.
        if (_update.ReleaseNotes.Count == 0)
        {
            txtReleaseNotes.Text = "Performance improvements and application updates.";
            return;
        }

        txtReleaseNotes.Text = string.Join(
            Environment.NewLine,
            _update.ReleaseNotes.Select(note => "• " + note));
    }

    private async void btnUpdate_Click(object? sender, EventArgs e)
    {
        // Both buttons stay disabled during the download so a second download can't start and
        // "later" can't be pressed; a failed or cancelled download enables them again.
        btnUpdate.Enabled = false;
        btnLater.Enabled = false;
        lblError.Visible = false;
        pnlProgress.Visible = true;
        progressBar.Value = 0;
        lblProgress.Text = "Downloading update...";

        _downloadCancellation = new CancellationTokenSource();
        // Progress<int> is created on the UI thread, so its callback runs there and can touch
        // controls; the bar clamps values to 0–100.
        var progress = new Progress<int>(value =>
        {
            progressBar.Value = Math.Clamp(value, 0, 100);
            lblProgress.Text = $"Downloading update... {value}%";
        });

        try
        {
            var downloaded = await _updateService.DownloadAsync(_update, progress, _downloadCancellation.Token);
            lblProgress.Text = "Verified. Installing update...";
            // Short pause so the "Verified" text can be seen before the updater launches.
            await Task.Delay(350);
            _updateService.LaunchUpdaterAndExit(downloaded);
        }
        catch (OperationCanceledException)
        {
            lblError.Text = "The update was cancelled.";
            lblError.Visible = true;
            btnUpdate.Enabled = true;
            btnLater.Enabled = true;
        }
        catch (Exception ex)
        {
            lblError.Text = "Update failed: " + ex.Message;
            lblError.Visible = true;
            lblProgress.Text = "Update could not be installed.";
            // Relabels the button; the next click repeats the whole download.
            btnUpdate.Text = "RETRY UPDATE";
            btnUpdate.Enabled = true;
            btnLater.Enabled = true;
        }
    }

    private void btnLater_Click(object? sender, EventArgs e)
    {
        // Cancel tells the caller the user put the update off.
        DialogResult = DialogResult.Cancel;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Refuses user-initiated closes, such as the title bar or Alt+F4, of a mandatory update
        // unless DialogResult is OK; closes for other reasons go through.
        if (_update.Mandatory && DialogResult != DialogResult.OK && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            return;
        }

        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds a 610×550 borderless window with the rounded card inset by 10 pixels; the borderless
    /// component rounds the corners and the drag control moves the window when the card is dragged.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        pnlCard = new Guna2Panel();
        iconUpdate = new Guna2CircleButton();
        lblBrand = new Label();
        lblTitle = new Label();
        lblRequired = new Label();
        lblCurrentVersion = new Label();
        lblNewVersion = new Label();
        lblChanges = new Label();
        lblProgress = new Label();
        lblError = new Label();
        txtReleaseNotes = new TextBox();
        pnlProgress = new Guna2Panel();
        progressBar = new Guna2ProgressBar();
        btnLater = new Guna2Button();
        btnUpdate = new Guna2Button();
        borderlessForm = new Guna2BorderlessForm(components);
        dragControl = new Guna2DragControl(components);
        SuspendLayout();

        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(610, 550);
        BackColor = Theme.Background;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        TopMost = true;
        Text = "MzansiCall Update";

        pnlCard.Location = new Point(10, 10);
        pnlCard.Size = new Size(590, 530);
        pnlCard.BorderRadius = 22;
        pnlCard.FillColor = Theme.Surface;
        pnlCard.BorderColor = Theme.Border;
        pnlCard.BorderThickness = 1;

        iconUpdate.Location = new Point(30, 30);
        iconUpdate.Size = new Size(60, 60);
        iconUpdate.Text = "↻";
        iconUpdate.FillColor = Theme.Accent;
        iconUpdate.ForeColor = Color.White;
        iconUpdate.Font = Theme.Font(22f, FontStyle.Bold);
        iconUpdate.Enabled = false;
        iconUpdate.DisabledState.FillColor = Theme.Accent;
        iconUpdate.DisabledState.ForeColor = Color.White;

        lblBrand.AutoSize = true;
        lblBrand.BackColor = Color.Transparent;
        lblBrand.Location = new Point(108, 31);
        lblBrand.Text = "MZANSICALL";
        lblBrand.Font = Theme.Font(8.5f, FontStyle.Bold);
        lblBrand.ForeColor = Theme.Accent;

        lblTitle.AutoSize = true;
        lblTitle.BackColor = Color.Transparent;
        lblTitle.Location = new Point(106, 52);
        lblTitle.Text = "Update required";
        lblTitle.Font = Theme.Font(20f, FontStyle.Bold);
        lblTitle.ForeColor = Theme.Text;

        lblRequired.Location = new Point(30, 112);
        lblRequired.Size = new Size(530, 40);
        lblRequired.BackColor = Color.Transparent;
        lblRequired.Text = "This update is required before you can continue.";
        lblRequired.Font = Theme.Font(10f, FontStyle.Regular);
        lblRequired.ForeColor = Theme.Muted;

        lblCurrentVersion.AutoSize = true;
        lblCurrentVersion.BackColor = Color.Transparent;
        lblCurrentVersion.Location = new Point(30, 166);
        lblCurrentVersion.Text = "Installed version:";
        lblCurrentVersion.Font = Theme.Font(9f, FontStyle.Bold);
        lblCurrentVersion.ForeColor = Theme.Muted;

        lblNewVersion.AutoSize = true;
        lblNewVersion.BackColor = Color.Transparent;
        lblNewVersion.Location = new Point(310, 166);
        lblNewVersion.Text = "New version:";
        lblNewVersion.Font = Theme.Font(9f, FontStyle.Bold);
        lblNewVersion.ForeColor = Theme.Success;

        lblChanges.AutoSize = true;
        lblChanges.BackColor = Color.Transparent;
        lblChanges.Location = new Point(30, 210);
        lblChanges.Text = "WHAT'S NEW";
        lblChanges.Font = Theme.Font(8f, FontStyle.Bold);
        lblChanges.ForeColor = Theme.Muted;

        txtReleaseNotes.Location = new Point(30, 236);
        txtReleaseNotes.Size = new Size(530, 120);
        txtReleaseNotes.Multiline = true;
        txtReleaseNotes.ReadOnly = true;
        txtReleaseNotes.ScrollBars = ScrollBars.Vertical;
        txtReleaseNotes.BorderStyle = BorderStyle.FixedSingle;
        txtReleaseNotes.BackColor = Theme.Background;
        txtReleaseNotes.ForeColor = Theme.Text;
        txtReleaseNotes.Font = Theme.Font(9.5f, FontStyle.Regular);

        pnlProgress.Location = new Point(30, 376);
        pnlProgress.Size = new Size(530, 64);
        pnlProgress.FillColor = Color.Transparent;
        pnlProgress.BackColor = Color.Transparent;
        pnlProgress.Visible = false;

        lblProgress.Location = new Point(0, 0);
        lblProgress.Size = new Size(530, 24);
        lblProgress.BackColor = Color.Transparent;
        lblProgress.Text = "Downloading update...";
        lblProgress.Font = Theme.Font(8.8f, FontStyle.Regular);
        lblProgress.ForeColor = Theme.Muted;

        progressBar.Location = new Point(0, 34);
        progressBar.Size = new Size(530, 8);
        progressBar.BorderRadius = 4;
        progressBar.FillColor = Theme.Surface3;
        progressBar.ProgressColor = Theme.Accent;
        progressBar.ProgressColor2 = Theme.Accent;
        pnlProgress.Controls.Add(lblProgress);
        pnlProgress.Controls.Add(progressBar);

        lblError.Location = new Point(30, 444);
        lblError.Size = new Size(530, 34);
        lblError.BackColor = Color.Transparent;
        lblError.Text = "Update failed.";
        lblError.Font = Theme.Font(8.5f, FontStyle.Regular);
        lblError.ForeColor = Theme.Danger;
        lblError.Visible = false;

        btnLater.BackColor = Color.Transparent;
        btnLater.UseTransparentBackground = true;
        btnLater.Location = new Point(282, 472);
        btnLater.Size = new Size(120, 44);
        btnLater.Text = "LATER";
        btnLater.BorderRadius = 11;
        btnLater.FillColor = Theme.Surface2;
        btnLater.HoverState.FillColor = Theme.Surface3;
        btnLater.ForeColor = Theme.Text;
        btnLater.Font = Theme.Font(9f, FontStyle.Bold);
        btnLater.Click += btnLater_Click;

        btnUpdate.BackColor = Color.Transparent;
        btnUpdate.UseTransparentBackground = true;
        btnUpdate.Location = new Point(416, 472);
        btnUpdate.Size = new Size(144, 44);
        btnUpdate.Text = "UPDATE NOW";
        btnUpdate.BorderRadius = 11;
        btnUpdate.FillColor = Theme.Accent;
        btnUpdate.HoverState.FillColor = Theme.AccentHover;
        btnUpdate.ForeColor = Color.White;
        btnUpdate.Font = Theme.Font(9f, FontStyle.Bold);
        btnUpdate.Click += btnUpdate_Click;

        pnlCard.Controls.Add(iconUpdate);
        pnlCard.Controls.Add(lblBrand);
        pnlCard.Controls.Add(lblTitle);
        pnlCard.Controls.Add(lblRequired);
        pnlCard.Controls.Add(lblCurrentVersion);
        pnlCard.Controls.Add(lblNewVersion);
        pnlCard.Controls.Add(lblChanges);
        pnlCard.Controls.Add(txtReleaseNotes);
        pnlCard.Controls.Add(pnlProgress);
        pnlCard.Controls.Add(lblError);
        pnlCard.Controls.Add(btnLater);
        pnlCard.Controls.Add(btnUpdate);
        Controls.Add(pnlCard);

        borderlessForm.ContainerControl = this;
        borderlessForm.BorderRadius = 22;
        borderlessForm.ResizeForm = false;
        dragControl.TargetControl = pnlCard;
        dragControl.TransparentWhileDrag = false;

        ResumeLayout(false);
    }
}
