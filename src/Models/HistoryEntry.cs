using System;
using System.Text.Json.Serialization;

namespace Courier.Models;

/// <summary>
/// One request that was sent, kept so switching away from a tab doesn't lose
/// what it did and anything it pulled out of the response stays recallable.
/// </summary>
public class HistoryEntry
{
    /// <summary>
    /// Local time rather than UTC, because WhenText compares it against DateTime.Now and
    /// DateTime.Today.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public RequestData Request { get; set; } = new();

    /// <summary>Null when the request failed before a response arrived.</summary>
    public int? StatusCode { get; set; }

    public long DurationMs { get; set; }

    /// <summary>Set when the request failed with an error instead of a response.</summary>
    public string Error { get; set; }

    /// <summary>
    /// Error takes precedence even when a status code is also set; with neither, the text is empty.
    /// </summary>
    [JsonIgnore]
    public string StatusText => Error != null ? "Error" : StatusCode?.ToString() ?? "";

    [JsonIgnore]
    public string WhenText
    {
        get
        {
            var age = DateTime.Now - Timestamp;
            if (age.TotalMinutes < 1) return "just now";
            if (age.TotalHours < 1) return $"{(int)age.TotalMinutes} min ago";
            // Past the first hour, entries from today show only the clock time: sent at 09:15 and
            // viewed at 11:00 gives "09:15".
            if (Timestamp.Date == DateTime.Today) return Timestamp.ToString("HH:mm");
            if (Timestamp.Date == DateTime.Today.AddDays(-1)) return "yesterday " + Timestamp.ToString("HH:mm");
            return Timestamp.ToString("dd MMM HH:mm");
        }
    }
}
