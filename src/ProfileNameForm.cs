/*
 * Modal dialog that asks for a profile name, prefilled with the caller's default; the caller reads
 * ProfileName after an OK result. Save rejects blank input by showing the error label and
 * refocusing the box. Enter and Escape reach the same Save and Cancel handlers through
 * AcceptButton and CancelButton.
 */
using System.ComponentModel;
using Guna.UI2.WinForms;

namespace MzansiCall;

public class ProfileNameForm : Form
{
    private IContainer components = null!;

    private Guna2Panel pnlCard = null!;
    private Label lblTitle = null!;
    private Label lblSubtitle = null!;
    private Label lblCaption = null!;
    private Label lblError = null!;
    private Guna2TextBox txtName = null!;
    private Guna2Button btnSave = null!;
    private Guna2Button btnCancel = null!;

    private Guna2BorderlessForm borderlessForm = null!;
    private Guna2DragControl dragControl = null!;

    /// <summary>
    /// Trimmed on every read, so surrounding spaces never reach the caller; btnSave_Click has
    /// already rejected text that is empty or only whitespace.
    /// </summary>
    public string ProfileName => txtName.Text.Trim();

    public ProfileNameForm(string defaultName)
    {
        InitializeComponent();
        txtName.Text = defaultName;
        // Focus only takes effect once the form is visible, and selecting everything lets typing
        // replace the default name at once.
        Shown += (_, _) =>
        {
            txtName.SelectAll();
            txtName.Focus();
        };
    }

    private void btnSave_Click(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(txtName.Text))
        {
            // Nothing hides this label again when the user types, so it stays visible until the
            // dialog closes.
            lblError.Visible = true;
            txtName.Focus();
            return;
        }

        DialogResult = DialogResult.OK;
        Close();
    }

    private void btnCancel_Click(object? sender, EventArgs e)
    {
        DialogResult = DialogResult.Cancel;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components is not null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new Container();

        pnlCard       = new Guna2Panel();
        lblTitle      = new Label();
        lblSubtitle   = new Label();
        lblCaption    = new Label();
        lblError      = new Label();
        txtName       = new Guna2TextBox();
        btnSave       = new Guna2Button();
        btnCancel     = new Guna2Button();
        borderlessForm = new Guna2BorderlessForm(components);
        dragControl    = new Guna2DragControl(components);

        SuspendLayout();

        AutoScaleMode = AutoScaleMode.None;
        ClientSize    = new Size(500, 280);
        BackColor     = UI.Theme.Background;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition   = FormStartPosition.CenterParent;
        ShowInTaskbar   = false;
        Text            = "Save SIP Profile";

        pnlCard.Location    = new Point(10, 10);
        pnlCard.Size        = new Size(480, 260);
        pnlCard.BorderRadius = 20;
        pnlCard.FillColor    = UI.Theme.Surface;
        pnlCard.BorderColor  = UI.Theme.Border;
        pnlCard.BorderThickness = 1;

        lblTitle.AutoSize    = true;
        lblTitle.BackColor   = Color.Transparent;
        lblTitle.Location    = new Point(28, 24);
        lblTitle.Text        = "Save SIP Profile";
        lblTitle.Font        = UI.Theme.Font(17, FontStyle.Bold);
        lblTitle.ForeColor   = UI.Theme.Text;

        lblSubtitle.AutoSize  = true;
        lblSubtitle.BackColor = Color.Transparent;
        lblSubtitle.Location  = new Point(30, 57);
        lblSubtitle.Text      = "Give this account an easy name for quick switching.";
        lblSubtitle.Font      = UI.Theme.Font(9, FontStyle.Regular);
        lblSubtitle.ForeColor = UI.Theme.Muted;

        lblCaption.AutoSize  = true;
        lblCaption.BackColor = Color.Transparent;
        lblCaption.Location  = new Point(30, 99);
        lblCaption.Text      = "PROFILE NAME";
        lblCaption.Font      = UI.Theme.Font(8, FontStyle.Bold);
        lblCaption.ForeColor = UI.Theme.Muted;

        txtName.Location       = new Point(30, 124);
        txtName.Size           = new Size(420, 42);
        txtName.BorderRadius   = 10;
        txtName.FillColor      = UI.Theme.Background;
        txtName.BorderColor    = UI.Theme.Border;
        txtName.FocusedState.BorderColor = UI.Theme.Accent;
        txtName.ForeColor      = UI.Theme.Text;
        txtName.Font           = UI.Theme.Font(10, FontStyle.Regular);

        lblError.AutoSize  = true;
        lblError.BackColor = Color.Transparent;
        lblError.Location  = new Point(31, 174);
        lblError.Text      = "Please enter a profile name.";
        lblError.Font      = UI.Theme.Font(8.5f, FontStyle.Regular);
        lblError.ForeColor = UI.Theme.Danger;
        lblError.Visible   = false;

        btnCancel.Location     = new Point(244, 204);
        btnCancel.Size         = new Size(98, 40);
        btnCancel.Text         = "Cancel";
        btnCancel.BorderRadius = 10;
        btnCancel.FillColor    = UI.Theme.Surface2;
        btnCancel.HoverState.FillColor = UI.Theme.Surface3;
        btnCancel.ForeColor    = UI.Theme.Text;
        btnCancel.Font         = UI.Theme.Font(9, FontStyle.Bold);
        btnCancel.Click       += btnCancel_Click;

        btnSave.Location       = new Point(352, 204);
        btnSave.Size           = new Size(98, 40);
        btnSave.Text           = "Save";
        btnSave.BorderRadius   = 10;
        btnSave.FillColor      = UI.Theme.Accent;
        btnSave.HoverState.FillColor = UI.Theme.AccentHover;
        btnSave.ForeColor      = Color.White;
        btnSave.Font           = UI.Theme.Font(9, FontStyle.Bold);
        btnSave.Click         += btnSave_Click;

        pnlCard.Controls.Add(lblTitle);
        pnlCard.Controls.Add(lblSubtitle);
        pnlCard.Controls.Add(lblCaption);
        pnlCard.Controls.Add(txtName);
        pnlCard.Controls.Add(lblError);
        pnlCard.Controls.Add(btnCancel);
        pnlCard.Controls.Add(btnSave);
        Controls.Add(pnlCard);

        borderlessForm.ContainerControl = this;
        borderlessForm.BorderRadius     = 20;
        borderlessForm.ResizeForm       = false;

        dragControl.TargetControl       = pnlCard;
        dragControl.TransparentWhileDrag = false;

        AcceptButton = btnSave;
        CancelButton = btnCancel;

        ResumeLayout(false);
    }
}
