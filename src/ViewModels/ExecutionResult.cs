using System.Collections.Generic;
using System.Linq;
using Courier.Models;
using Courier.Services;

namespace Courier.ViewModels;

/// <summary>
/// Everything a send produces, minus the UI.
/// </summary>
public sealed class ExecutionResult
{
    public RequestData Request { get; init; } = new();

    /// <summary>Null when the send never produced a response.</summary>
    public ResponseResult? Response { get; init; }

    /// <summary>
    /// Failed is true if any entry here did not pass; an empty list fails nothing by itself.
    /// </summary>
    public List<TestOutcome> Tests { get; init; } = new();

    public List<string> ExtractNotes { get; init; } = new();

    public string? ErrorTitle { get; init; }
    public string? ErrorDetail { get; init; }

    /// <summary>
    /// Cancellation does not change Failed; a cancelled send with no response still reports
    /// failure.
    /// </summary>
    public bool Cancelled { get; init; }

    /// <summary>A failed assertion is as much a failure as a missing response.</summary>
    public bool Failed => Response is null || Tests.Any(t => !t.Passed);
}
