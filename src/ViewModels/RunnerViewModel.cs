/*
 * Runs every request under a folder in order, with one row per request, and reports progress and a
 * final summary. RunAsync sends rows one after another through MainViewModel.ExecuteAsync using a
 * cancellation source that Stop cancels. IsRunning disables the Run command while a run is in
 * progress. Each row keeps its own state and details, which CopyReport turns into a plain-text
 * report on the clipboard.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Courier.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;

namespace Courier.ViewModels;

public partial class RunnerViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    /// <summary>
    /// Non-null only during a run; outside one, Stop does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;

    public ObservableCollection<RunRow> Rows { get; } = new();
    public string Title { get; }
    public string EnvironmentName
    {
        get
        {
            var env = _main.SelectedEnvironment;
            return env is { IsPlaceholder: false } ? env.Name : "No environment";
        }
    }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RunCommand))]
    private bool _isRunning;
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private string _delayMs = "0";
    [ObservableProperty] private bool _stopOnFailure;
    [ObservableProperty] private RunRow? _selectedRow;

    public RunnerViewModel(MainViewModel main, FolderNode folder)
    {
        _main = main;
        Title = "Run \"" + folder.Name + "\"";
        // Rows are numbered from 1 in the folder's descendant order.
        var i = 1;
        foreach (var node in folder.Descendants().OfType<RequestNode>())
            Rows.Add(new RunRow(i++, node));
        Summary = Rows.Count == 0 ? "There are no requests in here." : $"{Rows.Count} requests ready to run.";
    }

    private bool CanRun() => !IsRunning && Rows.Count > 0;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunAsync()
    {
        // Unparsable or negative delay text means no pause; for example, "abc" or "-5" both give
        // 0.
        if (!int.TryParse(DelayMs.Trim(), out var delay) || delay < 0) delay = 0;
        foreach (var r in Rows) r.Reset();
        IsRunning = true;
        _cts = new CancellationTokenSource();
        var sw = Stopwatch.StartNew();
        int passed = 0, failed = 0, errors = 0, sent = 0;
        try
        {
            foreach (var row in Rows)
            {
                // Cancellation is checked between requests, and the request in flight also
                // receives the token.
                if (_cts.IsCancellationRequested) break;
                if (!row.Include) { row.State = "Skipped"; continue; }
                row.State = "Running";
                SelectedRow = row;
                // Passes the result of Clone() on the node's data rather than the stored data
                // object itself.
                var result = await _main.ExecuteAsync(row.Node.Data.Clone(), row.Node, _cts.Token);
                row.Apply(result);
                sent++;
                passed += result.Tests.Count(t => t.Passed);
                failed += result.Tests.Count(t => !t.Passed);
                if (result.Response is null) errors++;
                if (StopOnFailure && result.Failed) break;
                // No pause follows the last row. ContinueWith swallows the cancellation of
                // Task.Delay, so Stop during a pause ends the loop at the next check instead of
                // throwing.
                if (delay > 0 && row != Rows.Last())
                    await Task.Delay(delay, _cts.Token).ContinueWith(_ => { });
            }
        }
        finally
        {
            // Runs even if ExecuteAsync throws, so the Run command is re-enabled and the source is
            // released.
            sw.Stop();
            _cts.Dispose();
            _cts = null;
            IsRunning = false;
        }

        // Rows still "Pending" here were never reached, because of a stop or StopOnFailure.
        foreach (var r in Rows.Where(r => r.State == "Pending")) r.State = "Not run";
        var summary = new List<string>
        {
            $"{sent} sent", $"{passed} checks passed"
        };
        if (failed > 0) summary.Add($"{failed} failed");
        if (errors > 0) summary.Add($"{errors} request errors");
        // For example: "3 sent · 5 checks passed · 1 failed · 2.4 s".
        summary.Add($"{sw.Elapsed.TotalSeconds:0.0} s");
        Summary = string.Join(" · ", summary);
    }

    [RelayCommand]
    private void Stop() => _cts?.Cancel();

    [RelayCommand]
    private void CopyReport()
    {
        var sb = new StringBuilder();
        sb.AppendLine(Title + " — " + EnvironmentName);
        sb.AppendLine(Summary);
        sb.AppendLine();
        foreach (var r in Rows)
        {
            sb.AppendLine($"{r.Index}. {r.Method} {r.Name}: {r.State} {r.StatusText} {r.TimeText}".TrimEnd());
            foreach (var d in r.Details)
                sb.AppendLine("     " + d.Text);
        }
        try { Clipboard.SetText(sb.ToString()); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Copy failed"); }
    }

    [RelayCommand]
    private void SelectAll(string? value)
    {
        // Any parameter other than "none", including null, includes every row.
        var include = value != "none";
        foreach (var r in Rows) r.Include = include;
    }
}

/// <summary>
/// A null Passed marks a neutral note rather than a check, and it is shown with a bullet.
/// </summary>
public sealed record RunDetail(bool? Passed, string Text)
{
    public string Icon => Passed == true ? "✓" : Passed == false ? "✗" : "•";
}
