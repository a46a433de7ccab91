/*
 * Holds one request's row in the runner's results list. The constructor copies identity from the
 * request node, Reset returns the row to Pending before a run, and Apply fills status, time, check
 * count and expandable details from an ExecutionResult, then derives State from it.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Courier.Models;
using Courier.Services;

namespace Courier.ViewModels;

/// <summary>One row in the runner's results list — a request, its outcome and its sub-details.</summary>
public partial class RunRow : ObservableObject
{
    public RunRow(int index, RequestNode node)
    {
        Index = index;
        Node = node;
        Name = node.Name;
        // A node with no parent gets an empty path.
        Path = node.Parent?.Path ?? "";
        Method = node.Method;
    }

    // immutable identity
    public int Index { get; }
    public RequestNode Node { get; }

    public string Name { get; }
    public string Path { get; }
    public string Method { get; }

    [ObservableProperty] private bool _include = true;

    /// <summary>Pending · Running · Passed · Failed · Error</summary>
    [ObservableProperty] private string _state = "Pending";

    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private int _statusCode;
    [ObservableProperty] private string _timeText = "";
    [ObservableProperty] private string _checksText = "";  // "2/3" when there are tests

    /// <summary>Per-test outcomes and error details, shown when a row is expanded.</summary>
    public ObservableCollection<RunDetail> Details { get; } = new();

    /// <summary>
    /// Puts every outcome field back to its initial value, so a rerun shows no leftovers from the
    /// last one.
    /// </summary>
    public void Reset()
    {
        State = "Pending";
        StatusText = TimeText = ChecksText = "";
        StatusCode = 0;
        Details.Clear();
    }

    public void Apply(ExecutionResult result)
    {
        // Cleared first so that calling Apply again replaces the details rather than adding to
        // them.
        Details.Clear();
        if (result.Response is { } r)
        {
            StatusCode = r.StatusCode;
            StatusText = $"{r.StatusCode} {r.ReasonPhrase}";
            TimeText = $"{r.ElapsedMs} ms";
        }
        else
        {
            StatusText = result.ErrorTitle ?? "Error";
            Details.Add(new RunDetail(false, result.ErrorTitle + ": " + result.ErrorDetail));
        }

        foreach (var t in result.Tests)
            Details.Add(new RunDetail(t.Passed, t.Name + " — " + t.Message));

        foreach (var note in result.ExtractNotes)
            Details.Add(new RunDetail(null, note));

        var total = result.Tests.Count;
        // For example, 3 tests with 2 passing gives "2/3", and no tests gives an empty string.
        ChecksText = total == 0 ? "" : $"{result.Tests.Count(t => t.Passed)}/{total}";
        // A missing response is checked first, so it gives "Error" whatever the tests say.
        State = result.Response is null ? "Error"
            : result.Tests.Any(t => !t.Passed) ? "Failed"
            : "Passed";
    }
}
