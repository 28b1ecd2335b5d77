/*
 * Checks CallHistoryPage's logging and totals against what CallHistoryService saves, and checks
 * CallRecord's duration text. A call goes through BeginCall, optionally MarkAnswered, then
 * CompleteCall. The totals are read from the page's labels.
 */
using MzansiCall.Services;
using MzansiCall.Views;

namespace MzansiCall.Tests;

public class CallHistoryTests : StorageTest
{
    [Fact]
    public void Calls_are_logged_with_totals_and_the_history_clears() => Ui.Run(() =>
    {
        using var page = new CallHistoryPage();
        // BeginCall returns the handle that MarkAnswered and CompleteCall take.
        var answered = page.BeginCall("Outgoing", "1001");
        page.MarkAnswered(answered);
        page.CompleteCall(answered, "Completed", "");
        var missed = page.BeginCall("Incoming", "2002");
        // No MarkAnswered here, so this record adds no talk time.
        page.CompleteCall(missed, "Missed");
        // A second completion leaves the first outcome in place.
        page.CompleteCall(missed, "Completed");

        var saved = new CallHistoryService().Load();
        // Sorting by number, 1001 before 2002, fixes the order of the statuses.
        Assert.Equal(new[] { "Completed", "Missed" }, saved.OrderBy(r => r.Number).Select(r => r.Status));
        Assert.Equal("2", Ui.Field<Label>(page, "lblTotalValue").Text);
        Assert.Equal("1", Ui.Field<Label>(page, "lblMissedValue").Text);
        // Talk time equals the answered call's duration, since the missed call adds nothing.
        Assert.Equal(saved.Single(r => r.Number == "1001").DurationText, Ui.Field<Label>(page, "lblTalkValue").Text);

        Ui.Click(page, "btnClearHistory_Click");
        // The history is only cleared after the confirm step that follows the first click.
        Ui.Click(page, "btnConfirmClear_Click");

        Assert.Empty(new CallHistoryService().Load());
        Assert.Equal("0", Ui.Field<Label>(page, "lblTotalValue").Text);
    });

    [Fact]
    public void Talk_time_of_a_day_or_more_keeps_every_hour() => Ui.Run(() =>
    {
        var start = new DateTime(2026, 1, 1, 8, 0, 0);
        // Two records of 13 h 5 s each give 26 h 10 s, shown as 26:00:10. Hours past 24 are not
        // folded into days.
        new CallHistoryService().Save(new[] { 13, 13 }.Select(hours =>
            new Models.CallRecord { Status = "Completed", StartedAt = start, AnsweredAt = start, EndedAt = start.AddHours(hours).AddSeconds(5) }));

        using var page = new CallHistoryPage();

        Assert.Equal("26:00:10", Ui.Field<Label>(page, "lblTalkValue").Text);
    });

    [Fact]
    public void Duration_counts_connected_time_only()
    {
        var start = new DateTime(2026, 1, 1, 10, 0, 0);
        // Answered at 10 s and ended at 135 s: 125 s connected, shown as 02:05.
        var record = new Models.CallRecord { StartedAt = start, AnsweredAt = start.AddSeconds(10), EndedAt = start.AddSeconds(135) };
        Assert.Equal("02:05", record.DurationText);
        // 3735 − 10 = 3725 s, which is 1 h 2 min 5 s, so the hour field appears.
        record.EndedAt = start.AddSeconds(3735);
        Assert.Equal("01:02:05", record.DurationText);
        // 25 h 10 s − 10 s gives 25:00:00.
        record.EndedAt = start.AddHours(25).AddSeconds(10);
        Assert.Equal("25:00:00", record.DurationText);
        // With no answer time the duration is zero, whatever the end time.
        record.AnsweredAt = null;
        Assert.Equal(TimeSpan.Zero, record.Duration);
    }
}
