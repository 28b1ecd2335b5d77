/*
 * Timed splash screen that simulates loading progress and closes itself at 100 percent. A 20 ms
 * timer, started when the form is first shown, advances the progress in shrinking steps, updates
 * the bar, percentage and status text, and bobs the logo around its original top. The caller
 * blocks in ShowDialog until the tick that reaches 100 stops the timer and closes the form.
 */
using System.ComponentModel;
using Guna.UI2.WinForms;
using MzansiCall.UI;

namespace MzansiCall;

public class SplashForm : Form
{
    private readonly System.Windows.Forms.Timer _timer = new();
    private double _progress = 0;
    private int _logoBaseTop;
    private int _tickIndex;

    private IContainer components = null!;

    private Guna2Panel pnlCard = null!;
    private Guna2PictureBox picLogo = null!;
    private Guna2ProgressBar progressBar = null!;
    private Label lblTitle = null!;
    private Label lblDeveloper = null!;
    private Label lblStatus = null!;
    private Label lblPercent = null!;
    private Guna2ControlBox btnClose = null!;
    private Guna2BorderlessForm borderlessForm = null!;

    public SplashForm()
    {
        InitializeComponent();

        var icon = BrandLoader.LoadAppIcon();
        if (icon is not null)
            Icon = icon;

        BrandLoader.LoadPicture(picLogo, "MzansiCall_Logo.png");
        _logoBaseTop = picLogo.Top;

        _timer.Interval = 20;
        _timer.Tick += Timer_Tick;
        Shown += (_, _) => _timer.Start();
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        _tickIndex++;
        // Step size falls as progress rises, so the bar slows near the end; from 0, the first 13
        // ticks add 1.3 each, reaching 16.9.
        var increment = _progress switch
        {
            < 16 => 1.3,
            < 38 => 1.15,
            < 62 => 0.95,
            < 82 => 0.75,
            < 94 => 0.55,
            _ => 0.45
        };

        _progress += increment;
        if (_progress > 100) _progress = 100;

        var progressValue = (int)Math.Round(_progress);
        // The clamp is defensive, since _progress is already capped at 100 above.
        progressBar.Value = Math.Max(0, Math.Min(100, progressValue));
        lblPercent.Text = $"{progressValue}%";
        lblStatus.Text = progressValue switch
        {
            < 18 => "Loading interface",
            < 42 => "Loading brand assets",
            < 66 => "Preparing MzansiCall",
            < 88 => "Applying settings",
            < 100 => "Almost ready",
            _ => "Ready"
        };

        // Sine of tick/5 times 3 gives a bounce of up to 3 pixels with a period of about 31 ticks,
        // roughly 0.6 s at 20 ms.
        picLogo.Top = _logoBaseTop + (int)Math.Round(Math.Sin(_tickIndex / 5.0) * 3);

        // Compares the capped double, so the final tick shows 100% and "Ready" before the form
        // closes.
        if (_progress >= 100)
        {
            _timer.Stop();
            Close();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components is not null)
            components.Dispose();
        // The timer is not in components; stopping it here keeps an early close from ticking on.
        if (disposing)
            _timer.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new Container();

        pnlCard        = new Guna2Panel();
        picLogo        = new Guna2PictureBox();
        progressBar    = new Guna2ProgressBar();
        lblTitle       = new Label();
        lblDeveloper   = new Label();
        lblStatus      = new Label();
        lblPercent     = new Label();
        btnClose       = new Guna2ControlBox();
        borderlessForm = new Guna2BorderlessForm(components);

        ((ISupportInitialize)picLogo).BeginInit();
        SuspendLayout();

        AutoScaleMode   = AutoScaleMode.None;
        ClientSize      = new Size(720, 430);
        BackColor       = Theme.Background;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition   = FormStartPosition.CenterScreen;
        ShowInTaskbar   = false;

        pnlCard.Location        = new Point(12, 12);
        pnlCard.Size            = new Size(696, 406);
        pnlCard.BorderRadius    = 22;
        pnlCard.FillColor       = Theme.Surface;
        pnlCard.BorderColor     = Theme.Border;
        pnlCard.BorderThickness = 1;

        btnClose.Location  = new Point(644, 14);
        btnClose.Size      = new Size(38, 30);
        btnClose.FillColor = Theme.Surface;
        btnClose.IconColor = Theme.Muted;
        btnClose.HoverState.FillColor = Theme.Accent;

        picLogo.Location  = new Point(270, 32);
        picLogo.Size      = new Size(156, 156);
        picLogo.SizeMode  = PictureBoxSizeMode.Zoom;
        picLogo.BackColor = Color.Transparent;
        picLogo.FillColor = Color.Transparent;
        picLogo.UseTransparentBackground = true;

        lblTitle.BackColor = Color.Transparent;
        lblTitle.AutoSize  = false;
        lblTitle.Location  = new Point(58, 188);
        lblTitle.Size      = new Size(580, 40);
        lblTitle.Text      = "MzansiCall";
        lblTitle.TextAlign = ContentAlignment.MiddleCenter;
        lblTitle.Font      = Theme.Font(18, FontStyle.Bold);
        lblTitle.ForeColor = Theme.Text;
        lblTitle.Visible   = true;

        lblDeveloper.AutoSize  = false;
        lblDeveloper.BackColor = Color.Transparent;
        lblDeveloper.Location  = new Point(58, 226);
        lblDeveloper.Size      = new Size(580, 24);
        lblDeveloper.Text      = "Developed by Example Studio";
        lblDeveloper.TextAlign = ContentAlignment.MiddleCenter;
        lblDeveloper.Font      = Theme.Font(9, FontStyle.Regular);
        lblDeveloper.ForeColor = Theme.Muted;

        lblStatus.AutoSize  = true;
        lblStatus.BackColor = Color.Transparent;
        lblStatus.Location  = new Point(58, 276);
        lblStatus.Text      = "Loading interface";
        lblStatus.Font      = Theme.Font(9, FontStyle.Regular);
        lblStatus.ForeColor = Theme.Muted;

        lblPercent.AutoSize  = true;
        lblPercent.BackColor = Color.Transparent;
        lblPercent.Location  = new Point(618, 276);
        lblPercent.Text      = "0%";
        lblPercent.Font      = Theme.Font(9, FontStyle.Bold);
        lblPercent.ForeColor = Theme.Text;

        progressBar.Location       = new Point(58, 308);
        progressBar.Size           = new Size(580, 10);
        progressBar.BorderRadius   = 5;
        progressBar.FillColor      = Theme.Surface3;
        progressBar.ProgressColor  = Theme.Accent;
        progressBar.ProgressColor2 = Theme.Secondary;
        progressBar.Value          = 0;

        pnlCard.Controls.Add(btnClose);
        pnlCard.Controls.Add(picLogo);
        pnlCard.Controls.Add(lblTitle);
        pnlCard.Controls.Add(lblDeveloper);
        pnlCard.Controls.Add(lblStatus);
        pnlCard.Controls.Add(lblPercent);
        pnlCard.Controls.Add(progressBar);
        Controls.Add(pnlCard);

        borderlessForm.ContainerControl = this;
        borderlessForm.BorderRadius     = 22;
        borderlessForm.ResizeForm       = false;

        ((ISupportInitialize)picLogo).EndInit();
        ResumeLayout(false);
    }
}
