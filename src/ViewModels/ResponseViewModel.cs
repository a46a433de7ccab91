/*
 * Turns one HTTP response result into display state: status, timing, size, headers, a body shown
 * raw or pretty-printed, and test outcomes with extraction notes for a checks tab. The constructor
 * decides once whether the body is binary. For text it picks a language from the content type or
 * the body's first characters, and it tries formatting only for json and xml. Error results come
 * through FromError instead, which sets only the error fields. ShowPretty chooses between
 * PrettyText and RawText, and the copy and save commands follow that choice.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Courier.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace Courier.ViewModels;

public partial class ResponseViewModel : ObservableObject
{
    public bool IsError { get; private init; }
    public string ErrorTitle { get; private init; } = "";
    public string ErrorMessage { get; private init; } = "";

    public int StatusCode { get; }
    public string StatusLine { get; } = "";
    public string TimeText { get; } = "";
    public string SizeText { get; } = "";
    public string RequestUrl { get; } = "";
    public List<KeyValuePair<string, string>> Headers { get; } = new();
    public string HeadersTabHeader => $"Headers ({Headers.Count})";

    public string RawText { get; } = "";
    public string PrettyText { get; } = "";
    public string Language { get; } = "text";
    public bool CanPretty { get; }
    public bool IsBinary { get; }
    public string ContentType { get; }
    private readonly byte[] _body = [];

    /// <summary>
    /// Setting this raises change notifications for DisplayText and ShowRaw too, so the body view
    /// and both toggle bindings stay in step.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayText), nameof(ShowRaw))]
    private bool _showPretty;

    /// <summary>
    /// ShowRaw keeps no state of its own; it is the inverse of ShowPretty, so either toggle drives
    /// the same field.
    /// </summary>
    public bool ShowRaw
    {
        get => !ShowPretty;
        set => ShowPretty = !value;
    }

    /// <summary>
    /// Pretty text shows only when formatting succeeded, so ShowPretty true with CanPretty false
    /// still yields the raw body.
    /// </summary>
    public string DisplayText => ShowPretty && CanPretty ? PrettyText : RawText;

    public List<TestOutcome> Tests { get; } = new();
    public List<string> ExtractNotes { get; } = new();

    private ResponseViewModel() { }

    public static ResponseViewModel FromError(string title, string message)
        => new() { IsError = true, ErrorTitle = title, ErrorMessage = message };

    // "Saved values / Test results" tab: the tests followed by the extraction notes.
    public bool HasChecks => Tests.Count > 0 || ExtractNotes.Count > 0;
    /// <summary>
    /// Builds a fresh mixed list on each read, with TestOutcome items first and note strings after.
    /// </summary>
    public List<object> CheckItems => Tests.Cast<object>().Concat(ExtractNotes).ToList();
    public string TestsTabHeader
        => Tests.Count > 0
            ? $"Test results ({Tests.Count(t => t.Passed)}/{Tests.Count})"
            : "Saved values";

    public ResponseViewModel(ResponseResult r, List<TestOutcome>? tests = null, List<string>? extractNotes = null)
    {
        Tests = tests ?? new();
        ExtractNotes = extractNotes ?? new();
        _body = r.Body;
        StatusCode = r.StatusCode;
        StatusLine = $"{r.StatusCode} {r.ReasonPhrase}";
        // For example, 1234 ms becomes "1.23 s" and 850 ms stays "850 ms".
        TimeText = r.ElapsedMs >= 1000 ? $"{r.ElapsedMs / 1000.0:0.00} s" : $"{r.ElapsedMs} ms";
        SizeText = Formatter.Size(r.Body.Length);
        RequestUrl = r.RequestUrl;
        Headers = r.Headers;
        ContentType = r.ContentType;

        // A null content type becomes an empty string, and lowercasing makes the prefix checks
        // below case-insensitive.
        var ct = (r.ContentType ?? "").ToLowerInvariant();
        IsBinary = ct.StartsWith("image/") || ct.StartsWith("audio/") || ct.StartsWith("video/")
                   || ct == "application/octet-stream" || ct == "application/pdf" || ct == "application/zip"
                   || LooksBinary(r.Body);

        // Binary bodies get the same placeholder in both views and return early, so Language stays
        // "text" and CanPretty stays false.
        if (IsBinary)
        {
            RawText = $"Binary response ({ContentType ?? "unknown type"}, {SizeText}).\nUse \"Save to file\" to keep it.";
            PrettyText = RawText;
            return;
        }

        RawText = r.BodyText;
        var trimmed = RawText.TrimStart();
        // The content type wins over sniffing the text. For example, a text/plain body starting
        // with "[" is treated as json, while "<!DOCTYPE html" with no type match becomes html
        // before the generic "<" xml case.
        Language = ct.Contains("json") ? "json"
                 : ct.Contains("html") ? "html"
                 : ct.Contains("xml") ? "xml"
                 : ct.Contains("javascript") ? "javascript"
                 : trimmed.StartsWith('{') || trimmed.StartsWith('[') ? "json"
                 : trimmed.StartsWith("<!doctype html", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("<html", StringComparison.OrdinalIgnoreCase) ? "html"
                 : trimmed.StartsWith('<') ? "xml"
                 : "text";

        if (Language is "json" or "xml")
        {
            CanPretty = Formatter.TryFormat(RawText, Language, out var p);
            PrettyText = p;
            // Pretty view is the default only when formatting worked. The field is set directly,
            // so no change notifications fire during construction.
            _showPretty = CanPretty;
        }
        else
        {
            PrettyText = RawText;
        }
    }

    /// <summary>
    /// The body counts as binary if a zero byte appears within its first 2000 bytes. An empty body
    /// returns false.
    /// </summary>
    private static bool LooksBinary(byte[] body)
    {
        var n = Math.Min(body.Length, 2000);
        for (int i = 0; i < n; i++)
            if (body[i] == 0) return true;
        return false;
    }

    [RelayCommand]
    private void CopyBody()
    {
        try { System.Windows.Clipboard.SetText(DisplayText); }
        catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "Copy failed"); }
    }

    [RelayCommand]
    private void SaveBody()
    {
        // Binary responses always keep Language "text", so they reach the IsBinary branch and get
        // an extension from the content type.
        var ext = Language switch { "json" => ".json", "xml" => ".xml", "html" => ".html", "javascript" => ".js", _ => IsBinary ? GuessExtension() : ".txt" };
        var dlg = new SaveFileDialog { FileName = "response" + ext, Filter = "All files (*.*)|*.*" };
        if (dlg.ShowDialog() != true) return;
        // The original bytes are written unless the pretty view is active and valid, so a save
        // from the raw view keeps the exact response bytes rather than BodyText.
        if (IsBinary || !ShowPretty || !CanPretty)
            File.WriteAllBytes(dlg.FileName, _body);
        else
            File.WriteAllText(dlg.FileName, PrettyText);
    }

    /// <summary>
    /// Matches the whole content type exactly, so a value carrying parameters such as "; charset="
    /// falls through to ".bin".
    /// </summary>
    private string GuessExtension() => (ContentType ?? "") switch
    {
        "image/png" => ".png",
        "image/jpeg" => ".jpg",
        "image/gif" => ".gif",
        "application/pdf" => ".pdf",
        "application/zip" => ".zip",
        _ => ".bin",
    };
}
