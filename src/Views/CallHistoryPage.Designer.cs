using Guna.UI2.WinForms;
using MzansiCall.UI;

namespace MzansiCall.Views;

public partial class CallHistoryPage
{
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        lblTitle = new System.Windows.Forms.Label();
        lblSubtitle = new System.Windows.Forms.Label();
        lblTotalValue = new System.Windows.Forms.Label();
        lblMissedValue = new System.Windows.Forms.Label();
        lblTalkValue = new System.Windows.Forms.Label();
        pnlSummary1 = new Guna2Panel();
        pnlSummary2 = new Guna2Panel();
        pnlSummary3 = new Guna2Panel();
        pnlHistory = new Guna2Panel();
        pnlGridHost = new Guna2Panel();
        dgvHistory = new Guna2DataGridView();
        vsHistory = new Guna2VScrollBar();
        btnPlayRecording = NewAccentButton("Play Recording");
        btnOpenRecordings = NewDarkButton("Open Recordings Folder");
        btnClearHistory = NewDarkButton("Clear History");
        pnlClearConfirm = new Guna2Panel();
        lblClearConfirm = new System.Windows.Forms.Label();
        btnConfirmClear = NewAccentButton("Yes, Clear");
        btnCancelClear = NewDarkButton("Cancel");
        ((System.ComponentModel.ISupportInitialize)dgvHistory).BeginInit();
        SuspendLayout();

        AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
        BackColor = Theme.Background;
        Size = new Size(1110, 720);

        SetLabel(lblTitle, "Call History", 0, 0, 22f, true, Theme.Text);
        SetLabel(lblSubtitle, "One record per call, including duration and linked recording.", 2, 50, 9.5f, false, Theme.Muted);

        ConfigureCard(pnlSummary1, 0, 96, 350, 144);
        ConfigureCard(pnlSummary2, 380, 96, 350, 144);
        ConfigureCard(pnlSummary3, 760, 96, 350, 144);
        ConfigureCard(pnlHistory, 0, 264, 1110, 452);

        AddSummary(pnlSummary1, "Total calls", lblTotalValue, "0", "All logged activity");
        AddSummary(pnlSummary2, "Missed calls", lblMissedValue, "0", "Requires follow-up");
        AddSummary(pnlSummary3, "Talk time", lblTalkValue, "00:00", "Connected duration");

        pnlHistory.Controls.Add(MakeLabel("Recent activity", 26, 22, 15f, true, Theme.Text));
        pnlHistory.Controls.Add(MakeLabel("Single-call records with quick access to linked recordings.", 26, 46, 9f, false, Theme.Muted));

        btnPlayRecording.Location = new Point(556, 20);
        btnPlayRecording.Size = new Size(152, 38);
        btnPlayRecording.Enabled = false;
        btnPlayRecording.Click += btnPlayRecording_Click;

        btnOpenRecordings.Location = new Point(722, 20);
        btnOpenRecordings.Size = new Size(188, 38);
        btnOpenRecordings.Click += btnOpenRecordings_Click;

        btnClearHistory.Location = new Point(924, 20);
        btnClearHistory.Size = new Size(160, 38);
        btnClearHistory.Click += btnClearHistory_Click;

        pnlHistory.Controls.Add(btnPlayRecording);
        pnlHistory.Controls.Add(btnOpenRecordings);
        pnlHistory.Controls.Add(btnClearHistory);

        pnlClearConfirm.Location = new Point(556, 66);
        pnlClearConfirm.Size = new Size(528, 54);
        pnlClearConfirm.BorderRadius = 12;
        pnlClearConfirm.FillColor = Color.FromArgb(30, 18, 22);
        pnlClearConfirm.BorderColor = Theme.Accent;
        pnlClearConfirm.BorderThickness = 1;
        pnlClearConfirm.Visible = false;

        lblClearConfirm.AutoSize = true;
        lblClearConfirm.BackColor = Color.Transparent;
        lblClearConfirm.Location = new Point(16, 18);
        lblClearConfirm.Text = "Clear all call history? Recordings will remain.";
        lblClearConfirm.Font = Theme.Font(8.8f, FontStyle.Bold);
        lblClearConfirm.ForeColor = Theme.Text;

        btnCancelClear.Location = new Point(336, 9);
        btnCancelClear.Size = new Size(80, 36);
        btnCancelClear.Click += btnCancelClear_Click;

        btnConfirmClear.Location = new Point(424, 9);
        btnConfirmClear.Size = new Size(92, 36);
        btnConfirmClear.Click += btnConfirmClear_Click;

        pnlClearConfirm.Controls.Add(lblClearConfirm);
        pnlClearConfirm.Controls.Add(btnCancelClear);
        pnlClearConfirm.Controls.Add(btnConfirmClear);

        pnlHistory.Controls.Add(pnlClearConfirm);

        pnlGridHost.Location = new Point(26, 132);
        pnlGridHost.Size = new Size(1058, 288);
        pnlGridHost.BorderRadius = 16;
        pnlGridHost.FillColor = Theme.Surface2;
        pnlGridHost.BorderColor = Color.FromArgb(52, 58, 74);
        pnlGridHost.BorderThickness = 1;

        dgvHistory.Location = new Point(12, 12);
        dgvHistory.Size = new Size(1016, 262);
        dgvHistory.BackgroundColor = Theme.Surface2;
        dgvHistory.BorderStyle = System.Windows.Forms.BorderStyle.None;
        dgvHistory.ReadOnly = true;
        dgvHistory.AllowUserToAddRows = false;
        dgvHistory.AllowUserToDeleteRows = false;
        dgvHistory.AllowUserToResizeRows = false;
        dgvHistory.AllowUserToResizeColumns = false;
        dgvHistory.MultiSelect = false;
        dgvHistory.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
        dgvHistory.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.None;
        dgvHistory.RowHeadersVisible = false;
        dgvHistory.ScrollBars = System.Windows.Forms.ScrollBars.None;
        dgvHistory.ColumnHeadersHeight = 42;
        dgvHistory.RowTemplate.Height = 36;
        dgvHistory.EnableHeadersVisualStyles = false;
        dgvHistory.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.None;
        dgvHistory.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            SelectionBackColor = Theme.Surface,
            SelectionForeColor = Theme.Text,
            Font = Theme.Font(9f, FontStyle.Bold),
            Padding = new Padding(6, 0, 0, 0),
            Alignment = DataGridViewContentAlignment.MiddleLeft
        };
        dgvHistory.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Theme.Surface2,
            ForeColor = Theme.Text,
            SelectionBackColor = Color.FromArgb(36, 38, 50),
            SelectionForeColor = Theme.Text,
            Font = Theme.Font(9f, FontStyle.Regular),
            Padding = new Padding(4, 0, 0, 0),
            Alignment = DataGridViewContentAlignment.MiddleLeft
        };
        dgvHistory.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.FromArgb(18, 20, 28),
            ForeColor = Theme.Text,
            SelectionBackColor = Color.FromArgb(40, 42, 56),
            SelectionForeColor = Theme.Text,
            Font = Theme.Font(9f, FontStyle.Regular),
            Padding = new Padding(4, 0, 0, 0),
            Alignment = DataGridViewContentAlignment.MiddleLeft
        };
        dgvHistory.GridColor = Color.FromArgb(44, 47, 60);
        dgvHistory.ThemeStyle.BackColor = Theme.Surface2;
        dgvHistory.ThemeStyle.GridColor = Color.FromArgb(44, 47, 60);
        dgvHistory.ThemeStyle.HeaderStyle.BackColor = Theme.Surface;
        dgvHistory.ThemeStyle.HeaderStyle.ForeColor = Theme.Text;
        dgvHistory.ThemeStyle.HeaderStyle.BorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.None;
        dgvHistory.ThemeStyle.HeaderStyle.Height = 42;
        dgvHistory.ThemeStyle.RowsStyle.BackColor = Theme.Surface2;
        dgvHistory.ThemeStyle.RowsStyle.ForeColor = Theme.Text;
        dgvHistory.ThemeStyle.RowsStyle.SelectionBackColor = Color.FromArgb(36, 38, 50);
        dgvHistory.ThemeStyle.RowsStyle.SelectionForeColor = Theme.Text;
        dgvHistory.ThemeStyle.RowsStyle.BorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.SingleHorizontal;
        dgvHistory.ThemeStyle.AlternatingRowsStyle.BackColor = Color.FromArgb(18, 20, 28);
        dgvHistory.ThemeStyle.AlternatingRowsStyle.ForeColor = Theme.Text;
        dgvHistory.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.SingleHorizontal;
        dgvHistory.Columns.Add("colDate", "Date / Time");
        dgvHistory.Columns.Add("colDirection", "Direction");
        dgvHistory.Columns.Add("colNumber", "Number");
        dgvHistory.Columns.Add("colStatus", "Status");
        dgvHistory.Columns.Add("colDuration", "Duration");
        var recordingColumn = new DataGridViewTextBoxColumn();
        recordingColumn.Name = "colRecording";
        recordingColumn.HeaderText = "Recording";
        dgvHistory.Columns.Add(recordingColumn);
        dgvHistory.Columns[0].Width = 176;
        dgvHistory.Columns[1].Width = 150;
        dgvHistory.Columns[2].Width = 174;
        dgvHistory.Columns[3].Width = 170;
        dgvHistory.Columns[4].Width = 100;
        dgvHistory.Columns[5].Width = 226;
        dgvHistory.Columns[5].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        dgvHistory.Columns[5].DefaultCellStyle.Padding = new Padding(0);

        vsHistory.Location = new Point(1033, 12);
        vsHistory.Size = new Size(12, 262);
        vsHistory.FillColor = Color.FromArgb(17, 18, 24);
        vsHistory.BorderRadius = 6;
        vsHistory.ThumbColor = Theme.Accent;
        vsHistory.InUpdate = false;
        vsHistory.LargeChange = 1;
        vsHistory.SmallChange = 1;

        pnlGridHost.Controls.Add(dgvHistory);
        pnlGridHost.Controls.Add(vsHistory);
        pnlHistory.Controls.Add(pnlGridHost);
        pnlHistory.Controls.Add(MakeLabel("Tip: select a row to enable its recording action.", 26, 426, 8.6f, false, Theme.Muted));

        Controls.Add(lblTitle);
        Controls.Add(lblSubtitle);
        Controls.Add(pnlSummary1);
        Controls.Add(pnlSummary2);
        Controls.Add(pnlSummary3);
        Controls.Add(pnlHistory);

        ((System.ComponentModel.ISupportInitialize)dgvHistory).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }

    private void AddSummary(Guna2Panel panel, string title, Label valueLabel, string value, string subtitle)
    {
        var accent = new Guna2Panel { Location = new Point(22, 16), Size = new Size(72, 4), BorderRadius = 2, FillColor = Theme.Accent };
        panel.Controls.Add(accent);
        panel.Controls.Add(MakeLabel(title.ToUpperInvariant(), 22, 28, 8f, true, Theme.Muted));
        valueLabel.Text = value;
        valueLabel.AutoSize = true;
        valueLabel.BackColor = Color.Transparent;
        valueLabel.Location = new Point(22, 54);
        valueLabel.Font = Theme.Font(22f, FontStyle.Bold);
        valueLabel.ForeColor = Theme.Text;
        panel.Controls.Add(valueLabel);
        panel.Controls.Add(MakeLabel(subtitle, 22, 102, 8.5f, false, Theme.Muted));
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

    private Guna2Button NewAccentButton(string text) => new() { Text = text, BackColor = Color.Transparent, UseTransparentBackground = true, BorderRadius = 10, FillColor = Theme.Accent, ForeColor = Color.White, Font = Theme.Font(9f, FontStyle.Bold) };
    private Guna2Button NewDarkButton(string text) => new() { Text = text, BackColor = Color.Transparent, UseTransparentBackground = true, BorderRadius = 10, FillColor = Theme.Surface2, ForeColor = Theme.Text, Font = Theme.Font(9f, FontStyle.Bold) };
    private Label MakeLabel(string text, int x, int y, float size, bool bold, Color color) => new() { Text = text, AutoSize = true, BackColor = Color.Transparent, Location = new Point(x, y), Font = Theme.Font(size, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = color };
    private void SetLabel(Label label, string text, int x, int y, float size, bool bold, Color color)
    {
        label.Text = text; label.AutoSize = true; label.BackColor = Color.Transparent; label.Location = new Point(x, y); label.Font = Theme.Font(size, bold ? FontStyle.Bold : FontStyle.Regular); label.ForeColor = color;
    }

    private Label lblTitle = null!;
    private Label lblSubtitle = null!;
    private Label lblTotalValue = null!;
    private Label lblMissedValue = null!;
    private Label lblTalkValue = null!;
    private Guna2Panel pnlSummary1 = null!;
    private Guna2Panel pnlSummary2 = null!;
    private Guna2Panel pnlSummary3 = null!;
    private Guna2Panel pnlHistory = null!;
    private Guna2Panel pnlGridHost = null!;
    private Guna2VScrollBar vsHistory = null!;
    private Guna2Button btnPlayRecording = null!;
    private Guna2Button btnOpenRecordings = null!;
    private Guna2Button btnClearHistory = null!;
    private Guna2Panel pnlClearConfirm = null!;
    private Label lblClearConfirm = null!;
    private Guna2Button btnConfirmClear = null!;
    private Guna2Button btnCancelClear = null!;
}
