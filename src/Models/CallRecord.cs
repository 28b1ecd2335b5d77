namespace MzansiCall.Models;

public sealed class CallRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Direction { get; set; } = "";
    public string Number { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTime StartedAt { get; set; }
    public DateTime? AnsweredAt { get; set; }
    public DateTime? EndedAt { get; set; }
    public string RecordingPath { get; set; } = "";

    /// <summary>
    /// Connected time: from answer to end, zero for a call never answered or not yet ended.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public TimeSpan Duration => AnsweredAt.HasValue && EndedAt.HasValue
        ? EndedAt.Value - AnsweredAt.Value
        : TimeSpan.Zero;

    [System.Text.Json.Serialization.JsonIgnore]
    public string DurationText => FormatDuration(Duration);

    /// <summary>
    /// mm:ss, or hh:mm:ss from an hour, with every hour counted (26 hours show 26:00:00).
    /// </summary>
    public static string FormatDuration(TimeSpan duration)
        => duration.TotalHours >= 1 ? $@"{(int)duration.TotalHours:00}:{duration:mm\:ss}" : duration.ToString(@"mm\:ss");
}
