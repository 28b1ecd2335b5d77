/*
 * Shows an always-on-top, borderless prompt with a caller name and reports the user's choice
 * through DialogResult: Yes means answer, No means reject or any other close. The constructor runs
 * InitializeComponent first, which builds the card and wires the buttons and FormClosing, and only
 * then sets the caller label.
 */
using Guna.UI2.WinForms;
using MzansiCall.UI;

namespace MzansiCall;

public class IncomingCallForm : Form
{
    private System.ComponentModel.IContainer components = null!;
    private Guna2Panel pnlCard = null!;
    private Guna2CircleButton picCall = null!;
    private Label lblIncoming = null!;
    private Label lblCaller = null!;
    private Label lblHint = null!;
    private Guna2Button btnAnswer = null!;
    private Guna2Button btnReject = null!;
    private Guna2BorderlessForm borderlessForm = null!;
    private Guna2DragControl dragControl = null!;

    public IncomingCallForm(string caller)
    {
        InitializeComponent();
        var icon = BrandLoader.LoadAppIcon();
        if (icon is not null) Icon = icon;

        // A null, empty or whitespace-only caller keeps the placeholder text.
        lblCaller.Text = string.IsNullOrWhiteSpace(caller) ? "Unknown caller" : caller;
    }

    private void btnAnswer_Click(object? sender, EventArgs e)
    {
        DialogResult = DialogResult.Yes;
        Close();
    }

    private void btnReject_Click(object? sender, EventArgs e)
    {
        DialogResult = DialogResult.No;
        Close();
    }

    private void IncomingCallForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // A close that no button set, such as Alt+F4, still reads None here and is turned into No,
        // so the result is only Yes or No.
        if (DialogResult == DialogResult.None)
        {
            DialogResult = DialogResult.No;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components is not null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// picCall is disabled so it acts as a static icon, and its DisabledState colours keep it
    /// looking like the enabled accent button.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        pnlCard = new Guna2Panel();
        picCall = new Guna2CircleButton();
        lblIncoming = new Label();
        lblCaller = new Label();
        lblHint = new Label();
        btnAnswer = new Guna2Button();
        btnReject = new Guna2Button();
        borderlessForm = new Guna2BorderlessForm(components);
        dragControl = new Guna2DragControl(components);
        SuspendLayout();
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(470, 265);
        BackColor = Theme.Background;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        TopMost = true;
        Text = "Incoming Call";

        pnlCard.Location = new Point(10, 10);
        pnlCard.Size = new Size(450, 245);
        pnlCard.BorderRadius = 20;
        pnlCard.FillColor = Theme.Surface;
        pnlCard.BorderColor = Theme.Border;
        pnlCard.BorderThickness = 1;

        picCall.Location = new Point(30, 31);
        picCall.Size = new Size(62, 62);
        picCall.Text = "☎";
        picCall.FillColor = Theme.Accent;
        picCall.ForeColor = Color.White;
        picCall.Font = Theme.Font(18F, FontStyle.Bold);
        picCall.Enabled = false;
        picCall.DisabledState.FillColor = Theme.Accent;
        picCall.DisabledState.ForeColor = Color.White;

        lblIncoming.AutoSize = true;
        lblIncoming.BackColor = Color.Transparent;
        lblIncoming.Location = new Point(112, 30);
        lblIncoming.Text = "INCOMING CALL";
        lblIncoming.Font = Theme.Font(8.5F, FontStyle.Bold);
        lblIncoming.ForeColor = Theme.Accent;

        lblCaller.AutoSize = false;
        lblCaller.BackColor = Color.Transparent;
        lblCaller.Location = new Point(110, 52);
        lblCaller.Size = new Size(310, 38);
        lblCaller.Text = "Unknown caller";
        lblCaller.Font = Theme.Font(18F, FontStyle.Bold);
        lblCaller.ForeColor = Theme.Text;

        lblHint.AutoSize = true;
        lblHint.BackColor = Color.Transparent;
        lblHint.Location = new Point(112, 95);
        lblHint.Text = "MzansiCall";
        lblHint.Font = Theme.Font(9F, FontStyle.Regular);
        lblHint.ForeColor = Theme.Muted;

        btnAnswer.Location = new Point(30, 160);
        btnAnswer.BackColor = Color.Transparent;
        btnAnswer.UseTransparentBackground = true;
        btnAnswer.Size = new Size(185, 52);
        btnAnswer.Text = "☎  ANSWER";
        btnAnswer.BorderRadius = 13;
        btnAnswer.FillColor = Theme.Success;
        btnAnswer.ForeColor = Color.White;
        btnAnswer.Font = Theme.Font(10F, FontStyle.Bold);
        btnAnswer.Click += btnAnswer_Click;

        btnReject.Location = new Point(235, 160);
        btnReject.BackColor = Color.Transparent;
        btnReject.UseTransparentBackground = true;
        btnReject.Size = new Size(185, 52);
        btnReject.Text = "✕  REJECT";
        btnReject.BorderRadius = 13;
        btnReject.FillColor = Theme.Danger;
        btnReject.HoverState.FillColor = Theme.AccentHover;
        btnReject.ForeColor = Color.White;
        btnReject.Font = Theme.Font(10F, FontStyle.Bold);
        btnReject.Click += btnReject_Click;

        pnlCard.Controls.Add(picCall);
        pnlCard.Controls.Add(lblIncoming);
        pnlCard.Controls.Add(lblCaller);
        pnlCard.Controls.Add(lblHint);
        pnlCard.Controls.Add(btnAnswer);
        pnlCard.Controls.Add(btnReject);
        Controls.Add(pnlCard);

        borderlessForm.ContainerControl = this;
        borderlessForm.BorderRadius = 20;
        borderlessForm.ResizeForm = false;
        dragControl.TargetControl = pnlCard;
        dragControl.TransparentWhileDrag = false;
        FormClosing += IncomingCallForm_FormClosing;
        ResumeLayout(false);
    }
}
