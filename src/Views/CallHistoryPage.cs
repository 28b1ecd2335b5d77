/*
 * Keeps an in-memory list of call records, saves it through CallHistoryService and shows it in a
 * themed grid with summary totals. BeginCall, MarkAnswered and CompleteCall move onto the UI
 * thread, change one record, then save the whole list and rebuild the grid. Each grid row carries
 * its record id in Tag, so selection, the play button and the recording cell map back to the list
 * through Find. The grid's own scrollbars are off, so a separate vertical bar is kept in step with
 * the row count and sets the first shown row, one row per step. Clearing history goes through an
 * inline confirm panel before the list is emptied and saved.
 */
using MzansiCall.Models;
using MzansiCall.Services;
using MzansiCall.UI;
using CallModel = MzansiCall.Models.CallRecord;

namespace MzansiCall.Views;

public partial class CallHistoryPage : UserControl
{
    private readonly CallHistoryService _service = new();
    /// <summary>
    /// The grid is always rebuilt from this list, which is kept newest first.
    /// </summary>
    private readonly List<CallModel> _records = new();

    public CallHistoryPage()
    {
        InitializeComponent();
        // Keeps the play button in step with the current selection.
        dgvHistory.SelectionChanged += (_, _) => UpdateRecordingButton();
        dgvHistory.CellClick += dgvHistory_CellClick;
        dgvHistory.CellFormatting += dgvHistory_CellFormatting;
        dgvHistory.MouseWheel += dgvHistory_MouseWheel;
        vsHistory.Scroll += vsHistory_Scroll;
        // The scroll range depends on row count and grid height, so it is recomputed when either
        // changes.
        dgvHistory.RowsAdded += (_, _) => UpdateScrollBar();
        dgvHistory.RowsRemoved += (_, _) => UpdateScrollBar();
        dgvHistory.Resize += (_, _) => UpdateScrollBar();
        RefreshHistory();
    }

    public Guid BeginCall(string direction, string number)
    {
        // Call events from another thread change the records on the UI thread, where the grid
        // reads them.
        if (InvokeRequired) return (Guid)Invoke(new Func<Guid>(() => BeginCall(direction, number)));
        // Only the direction "Incoming" starts as Ringing; any other direction string starts as
        // Dialing.
        var record = new CallModel
        {
            Direction = direction,
            Number = number,
            StartedAt = DateTime.Now,
            Status = direction == "Incoming" ? "Ringing" : "Dialing"
        };
        // Inserting at index 0 keeps the list newest first without sorting it again.
        _records.Insert(0, record);
        PersistAndRefresh();
        return record.Id;
    }

    public void MarkAnswered(Guid id)
    {
        if (InvokeRequired) { Invoke(new Action(() => MarkAnswered(id))); return; }
        var record = Find(id);
        // An unknown id, such as one for a call begun before the history was cleared, is ignored.
        if (record == null) return;
        record.AnsweredAt = DateTime.Now;
        record.Status = "Connected";
        PersistAndRefresh();
    }

    public void CompleteCall(Guid? id, string status, string? recordingPath = null)
    {
        // A null id returns before any thread switch, so nothing is queued for a call that was
        // never begun.
        if (id == null) return;
        if (InvokeRequired) { Invoke(new Action(() => CompleteCall(id, status, recordingPath))); return; }
        var record = Find(id.Value);
        // A record that already has an end time is left unchanged, so a second completion of the
        // same call keeps its first status and end time.
        if (record == null || record.EndedAt.HasValue) return;
        record.EndedAt = DateTime.Now;
        record.Status = status;
        // A blank path leaves any existing recording link in place.
        if (!string.IsNullOrWhiteSpace(recordingPath)) record.RecordingPath = recordingPath;
        PersistAndRefresh();
    }

    public void RefreshHistory()
    {
        _records.Clear();
        // Replaces the whole list with the stored records, sorted by start time with the newest
        // first.
        _records.AddRange(_service.Load().OrderByDescending(r => r.StartedAt));
        RefreshGrid();
    }

    private CallModel? Find(Guid id) => _records.FirstOrDefault(r => r.Id == id);
    private void PersistAndRefresh()
    {
        _service.Save(_records);
        RefreshGrid();
    }

    private void RefreshGrid()
    {
        if (InvokeRequired)
        {
            // BeginInvoke queues the rebuild on the UI thread and returns at once, without waiting
            // for it.
            BeginInvoke(new Action(RefreshGrid));
            return;
        }

        dgvHistory.Rows.Clear();
        foreach (var r in _records.OrderByDescending(r => r.StartedAt))
        {
            var index = dgvHistory.Rows.Add(
                r.StartedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                r.Direction,
                r.Number,
                r.Status,
                r.DurationText,
                string.IsNullOrWhiteSpace(r.RecordingPath) ? "—" : "Play recording");
            // The id in Tag lets a selected row be found in the list no matter how the rows are
            // ordered.
            dgvHistory.Rows[index].Tag = r.Id;
        }

        lblTotalValue.Text = _records.Count.ToString();
        // Counts any status that contains "Missed" in any letter case.
        lblMissedValue.Text = _records.Count(r => r.Status.Contains("Missed", StringComparison.OrdinalIgnoreCase)).ToString();
        // Talk time is the sum of all durations; e.g. 3725 s shows 01:02:05, 125 s shows 02:05
        // and 26 hours show 26:00:00.
        var talk = TimeSpan.FromSeconds(_records.Sum(r => r.Duration.TotalSeconds));
        lblTalkValue.Text = CallModel.FormatDuration(talk);
        UpdateRecordingButton();
        UpdateScrollBar();
    }

    private CallModel? SelectedRecord()
    {
        // MultiSelect is off, so at most one row is selected.
        if (dgvHistory.SelectedRows.Count == 0) return null;
        var id = dgvHistory.SelectedRows[0].Tag;
        // A row without a Guid in Tag, or with an id that is no longer in the list, gives null.
        return id is Guid guid ? Find(guid) : null;
    }

    private void UpdateRecordingButton()
    {
        var record = SelectedRecord();
        // The file is checked on disk each time, so a recording deleted after the call leaves the
        // button disabled.
        btnPlayRecording.Enabled = record != null && !string.IsNullOrWhiteSpace(record.RecordingPath) && File.Exists(record.RecordingPath);
    }

    private void dgvHistory_CellClick(object? sender, DataGridViewCellEventArgs e)
    {
        // Header clicks have a row index of -1 and are ignored.
        if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
        dgvHistory.ClearSelection();
        dgvHistory.Rows[e.RowIndex].Selected = true;
        UpdateRecordingButton();
        // Clicking anywhere selects the whole row, and a click in the Recording column also plays
        // the recording.
        if (dgvHistory.Columns[e.ColumnIndex].Name == "colRecording") PlaySelectedRecording();
    }

    private void dgvHistory_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // Only the Recording column is restyled, based on its display text.
        if (e.RowIndex < 0 || dgvHistory.Columns[e.ColumnIndex].Name != "colRecording") return;
        var text = Convert.ToString(e.Value) ?? string.Empty;
        var style = dgvHistory.Rows[e.RowIndex].Cells[e.ColumnIndex].Style;
        style.Alignment = DataGridViewContentAlignment.MiddleCenter;

        if (text == "Play recording")
        {
            style.ForeColor = Theme.Accent;
            style.SelectionForeColor = Color.White;
            style.SelectionBackColor = Theme.Accent;
            style.Font = Theme.Font(9f, FontStyle.Bold);
        }
        else
        {
            // Cells showing "—" keep muted text even when selected, so they don't look clickable.
            style.ForeColor = Theme.Muted;
            style.SelectionForeColor = Theme.Muted;
            style.SelectionBackColor = Color.FromArgb(36, 38, 50);
            style.Font = Theme.Font(9f, FontStyle.Regular);
        }
    }

    private void UpdateScrollBar()
    {
        if (dgvHistory.Rows.Count == 0)
        {
            vsHistory.Visible = false;
            vsHistory.Minimum = 0;
            vsHistory.Maximum = 0;
            vsHistory.Value = 0;
            return;
        }

        // The number of whole rows that fit: a height of 262 with a 42 header and 36 rows gives
        // (262-42)/36 = 6, so 10 rows give a maximum scroll of 4.
        var visibleRows = Math.Max(1, (dgvHistory.Height - dgvHistory.ColumnHeadersHeight) / Math.Max(1, dgvHistory.RowTemplate.Height));
        var maxScroll = Math.Max(0, dgvHistory.Rows.Count - visibleRows);

        vsHistory.Visible = maxScroll > 0;
        vsHistory.Minimum = 0;
        vsHistory.Maximum = maxScroll;
        vsHistory.LargeChange = 1;
        vsHistory.SmallChange = 1;

        // Clamps the bar when rows are removed, so the value stays within the new range.
        if (vsHistory.Value > maxScroll)
            vsHistory.Value = maxScroll;

        if (dgvHistory.Rows.Count > 0)
        {
            try
            {
                // Any exception raised while setting the first shown row is caught, and the grid
                // stays where it was.
                dgvHistory.FirstDisplayedScrollingRowIndex = Math.Min(vsHistory.Value, Math.Max(0, dgvHistory.Rows.Count - 1));
            }
            catch
            {
            }
        }
    }

    private void vsHistory_Scroll(object? sender, ScrollEventArgs e)
    {
        if (dgvHistory.Rows.Count == 0) return;
        try
        {
            // The bar value maps one to one onto the index of the first shown row.
            dgvHistory.FirstDisplayedScrollingRowIndex = Math.Min(vsHistory.Value, dgvHistory.Rows.Count - 1);
        }
        catch
        {
        }
    }

    private void dgvHistory_MouseWheel(object? sender, MouseEventArgs e)
    {
        if (!vsHistory.Visible) return;

        // Each wheel event moves one row whatever its Delta size, with a negative Delta moving
        // down, clamped to the bar's range.
        var step = e.Delta < 0 ? 1 : -1;
        var newValue = vsHistory.Value + step;
        newValue = Math.Max(vsHistory.Minimum, Math.Min(vsHistory.Maximum, newValue));
        vsHistory.Value = newValue;

        try
        {
            dgvHistory.FirstDisplayedScrollingRowIndex = Math.Min(vsHistory.Value, dgvHistory.Rows.Count - 1);
        }
        catch
        {
        }
    }

    private void PlaySelectedRecording()
    {
        var record = SelectedRecord();
        if (record == null || string.IsNullOrWhiteSpace(record.RecordingPath) || !File.Exists(record.RecordingPath)) return;
        // Shell execute opens the file in the app set for its file type.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(record.RecordingPath) { UseShellExecute = true });
    }

    private void btnPlayRecording_Click(object? sender, EventArgs e) => PlaySelectedRecording();

    private void btnOpenRecordings_Click(object? sender, EventArgs e)
    {
        AppStorage.EnsureFolders();
        // The folder is opened through the shell in the same way as a recording.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppStorage.RecordingsFolder) { UseShellExecute = true });
    }

    private void btnClearHistory_Click(object? sender, EventArgs e)
    {
        pnlClearConfirm.Visible = true;
        pnlClearConfirm.BringToFront();
        // The clear button stays disabled while the question is open, so only the panel's two
        // buttons act.
        btnClearHistory.Enabled = false;
        btnConfirmClear.Focus();
    }

    private void btnCancelClear_Click(object? sender, EventArgs e)
    {
        pnlClearConfirm.Visible = false;
        btnClearHistory.Enabled = true;
        btnClearHistory.Focus();
    }

    private void btnConfirmClear_Click(object? sender, EventArgs e)
    {
        // The finally block closes the confirm panel even if saving fails, and the exception is
        // still passed on.
        try
        {
            dgvHistory.ClearSelection();
            _records.Clear();
            // Saves the empty list; recording files are not deleted here.
            _service.Save(_records);
            RefreshGrid();
        }
        finally
        {
            pnlClearConfirm.Visible = false;
            btnClearHistory.Enabled = true;
            btnClearHistory.Focus();
        }
    }

    private Guna.UI2.WinForms.Guna2DataGridView dgvHistory = null!;

}
