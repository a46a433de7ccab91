using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Courier.Models;
using Courier.Services;

namespace Courier.ViewModels;

/// <summary>
/// Holds the <em>state the UI edits</em> for one request tab. Sending is
/// <b>detached</b>: it sends a clone from <see cref="ToRequestData"/>.
/// <see cref="SendAsync"/> can be cancelled.
/// </summary>
public partial class RequestTabViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private CancellationTokenSource? _cts;
    private bool _loading;

    /// <summary>True while Url &lt;-&gt; Params are being synced, so the change
    /// that triggered the sync is not synced straight back.</summary>
    private bool _syncing;

    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Breadcrumb), nameof(HasScripts), nameof(IsSaved))]
    private RequestNode? _sourceNode;

    [ObservableProperty]
    private bool _isDirty;

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private bool _isSending;

    [ObservableProperty]
    private ResponseViewModel? _response;

    /// <summary>Whether this tab is bound to a saved request in the tree.</summary>
    public bool IsSaved => SourceNode != null;

    /// <summary>Whether the saved request has Postman scripts of its own, which SytaZo does not run.</summary>
    public bool HasScripts => SourceNode?.HasScripts ?? false;

    /// <summary>Tooltip for the saved indicator: where the request is saved.</summary>
    public string Breadcrumb => SourceNode?.Parent?.Path ?? "Unsaved request";

    [ObservableProperty]
    private string _method = "GET";

    [ObservableProperty]
    private string _url = "";

    [ObservableProperty]
    private string _bodyMode = "none";

    [ObservableProperty]
    private string _rawLanguage = "json";

    [ObservableProperty]
    private string _rawBody = "";

    [ObservableProperty]
    private string _binaryFilePath = "";

    [ObservableProperty]
    private AuthSettings _auth = new();

    public static readonly string[] Methods =
        ["GET", "POST", "PUT", "PATCH", "DELETE", "HEAD", "OPTIONS"];

    public static readonly Option[] Languages = BodyData.Languages;

    public static Option[] TestSources => TestRule.Sources;
    public static Option[] TestOperators => TestRule.Operators;
    public static Option[] ExtractSources => ExtractRule.Sources;
    public static Option[] ExtractScopes => ExtractRule.Scopes;

    public KeyValueList Params { get; } = new();
    public KeyValueList Headers { get; } = new();
    public KeyValueList UrlEncoded { get; } = new();
    public KeyValueList FormData { get; } = new();
    public EditableRowList<TestRule> Tests { get; } = new();
    public EditableRowList<ExtractRule> Extracts { get; } = new();

    // Rendered beside the tab title as "Params (n)" -- like Postman -- so you
    // can tell at a glance whether a request already has any.
    [ObservableProperty]
    private string _paramsHeader = "Params";

    [ObservableProperty]
    private string _headersHeader = "Headers";

    [ObservableProperty]
    private string _bodyHeader = "Body";

    /// <summary>Counts the <b>enabled</b> tests and extracts, not every filled
    /// row: a disabled assertion isn't running, so counting it would imply the
    /// request is doing more than it is.</summary>
    [ObservableProperty]
    private string _testsHeader = "Tests";

    [ObservableProperty]
    private string _authNote = "";

    public RequestTabViewModel(MainViewModel main, RequestNode? source, RequestData data, string name)
    {
        _main = main;
        _name = name;
        _sourceNode = source;

        Params.Changed += (_, _) => OnParamsEdited();
        Headers.Changed += (_, _) => OnListEdited();
        UrlEncoded.Changed += (_, _) => OnListEdited();
        FormData.Changed += (_, _) => OnListEdited();
        Tests.Changed += (_, _) => OnListEdited();
        Extracts.Changed += (_, _) => OnListEdited();

        Load(data);
    }

    // Load / save
    // ------------------------------------------------------------

    private void Load(RequestData d)
    {
        // Both flags are set first. _loading stops the property setters below from marking the tab
        // dirty, and _syncing stops the Url and Params changes from rewriting each other while
        // half the data is loaded.
        _loading = true;
        _syncing = true;

        Method = d.Method;
        Url = d.Url;
        Params.ReplaceAll(d.Params);
        Headers.ReplaceAll(d.Headers);

        BodyMode = d.Body.Mode;
        RawLanguage = d.Body.Language;
        RawBody = d.Body.RawText;
        UrlEncoded.ReplaceAll(d.Body.UrlEncoded);
        FormData.ReplaceAll(d.Body.FormData);
        BinaryFilePath = d.Body.FilePath;

        Auth = d.Auth.Clone();
        Tests.ReplaceAll(d.Tests, t => t.Clone());
        Extracts.ReplaceAll(d.Extracts, x => x.Clone());

        // _syncing is cleared before the URL-to-Params sync, but _loading stays set so the sync
        // does not make a freshly loaded tab dirty.
        _syncing = false;

        // Put the query string of the URL into the Params table, so both agree
        // when the request is loaded rather than only after the user has typed.
        if (d.Params.Count == 0)
        {
            SyncParamsFromUrl();
        }

        _loading = false;
        // The assignments above cleared neither flag, so the state is reset to clean here once
        // loading has finished.
        IsDirty = false;
        UpdateHeaders();
    }

    /// <summary>The data that describes this request: what saving writes and
    /// what sending clones. Auth and rules are cloned, so a shared object can
    /// never reach two places.</summary>
    public RequestData ToRequestData()
    {
        return new RequestData
        {
            Method = string.IsNullOrWhiteSpace(Method) ? "GET" : Method.Trim().ToUpperInvariant(),
            Url = Url,
            Params = Params.ToList(),
            Headers = Headers.ToList(),
            Body = new BodyData
            {
                Mode = BodyMode,
                RawText = RawBody,
                Language = RawLanguage,
                UrlEncoded = UrlEncoded.ToList(),
                FormData = FormData.ToList(),
                FilePath = BinaryFilePath,
            },
            Auth = Auth.Clone(),
            Tests = Tests.Filled.Select(t => t.Clone()).ToList(),
            Extracts = Extracts.Filled.Select(x => x.Clone()).ToList(),
        };
    }

    [RelayCommand]
    private void SaveRequest() => Save();

    /// <summary>Writes the request to its collection, or onto an explicitly
    /// chosen folder when it has none, and puts the collection to disk.</summary>
    public bool Save()
    {
        if (SourceNode is null)
        {
            var chosen = Courier.Views.Dialogs.ChooseSaveLocation(
                _main,
                Name == "Untitled request" ? SuggestName() : Name);
            if (chosen is null) return false;

            RequestNode node = new() { Name = chosen.Value.Name };
            chosen.Value.Folder.Add(node);
            // Every folder up to the root is expanded so the new node can be seen in the tree.
            for (FolderNode? f = chosen.Value.Folder; f != null; f = f.Parent)
                f.IsExpanded = true;
            SourceNode = node;
            Name = node.Name;
        }
        // The tab is treated as clean only once the collection has been written, so a failed write
        // keeps it dirty.
        SourceNode!.Data = ToRequestData();
        if (!_main.SaveCollectionOf(SourceNode)) return false;
        IsDirty = false;
        UpdateAuthNote();
        return true;
    }

    private string SuggestName()
    {
        return Uri.TryCreate(Url, UriKind.Absolute, out Uri? u)
            && u.AbsolutePath.Length > 1
            ? $"{Method} {u.AbsolutePath}" : "New Request";
    }

    /// <summary>The tree node was removed: keep the tab around, unsaved.</summary>
    public void Detach()
    {
        SourceNode = null;
        // The data is no longer stored anywhere, so the tab is marked as having unsaved changes.
        IsDirty = true;
        UpdateAuthNote();
    }

    // Editing
    // ------------------------------------------------------------

    private void MarkDirty()
    {
        if (!_loading) IsDirty = true;
    }

    partial void OnSourceNodeChanged(RequestNode? value) => UpdateAuthNote();

    partial void OnMethodChanged(string value) => MarkDirty();

    partial void OnUrlChanged(string value)
    {
        // Without this check, a URL written by SyncUrlFromParams would be parsed straight back
        // into Params.
        if (!_syncing) SyncParamsFromUrl();
        MarkDirty();
    }

    partial void OnBodyModeChanged(string value)
    {
        MarkDirty();
        UpdateHeaders();
    }

    partial void OnRawLanguageChanged(string value) => MarkDirty();

    partial void OnRawBodyChanged(string value) => MarkDirty();

    partial void OnBinaryFilePathChanged(string value) => MarkDirty();

    partial void OnAuthChanged(AuthSettings? oldValue, AuthSettings newValue)
    {
        // The handler is moved to the new object, so edits to an old object no longer mark this
        // tab dirty, and it is never subscribed twice.
        if (oldValue != null) oldValue.PropertyChanged -= Auth_PropertyChanged;
        newValue.PropertyChanged += Auth_PropertyChanged;
        UpdateAuthNote();
    }

    // Editing an auth field marks the tab dirty; changing the scheme also
    // refreshes the note shown under the auth settings.
    private void Auth_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        MarkDirty();
        if (e.PropertyName == nameof(AuthSettings.Type)) UpdateAuthNote();
    }

    private void OnListEdited()
    {
        MarkDirty();
        UpdateHeaders();
    }

    private void OnParamsEdited()
    {
        // Rows changed by SyncParamsFromUrl fire Changed too. Returning here keeps them from
        // rewriting the URL that is being parsed.
        if (_syncing) return;

        SyncUrlFromParams();
        MarkDirty();
        UpdateHeaders();
    }

    private void UpdateHeaders()
    {
        int p = Params.Active.Count();
        int h = Headers.Active.Count();
        ParamsHeader = p > 0 ? $"Params ({p})" : "Params";
        HeadersHeader = h > 0 ? $"Headers ({h})" : "Headers";
        // A bullet rather than a count: body size is bytes, and dressing it up
        // as "rows" would be wrong for raw/binary.
        BodyHeader = BodyMode != "none" ? "Body ●" : "Body";
        // Only filled and enabled rules are counted, which matches what ToRequestData keeps and
        // what the run uses.
        int t = Tests.Filled.Count(x => x.Enabled) + Extracts.Filled.Count(x => x.Enabled);
        TestsHeader = t > 0 ? $"Tests ({t})" : "Tests";
    }

    /// <summary>Refreshes the note under the auth settings: where inherited
    /// auth comes from, or why a scheme can't be sent. A request with auth of
    /// its own must not say it "will inherit" anything.</summary>
    public void UpdateAuthNote()
    {
        if (Auth.Type == "inherit")
        {
            (AuthSettings effective, string? source) = MainViewModel.EffectiveAuth(SourceNode, Auth);
            // A null source means no folder supplied the auth, which is how an unsaved request is
            // handled here.
            AuthNote = source == null
                ? "This request isn't in a collection yet, so there is nothing to inherit from: no auth will be sent."
                : effective.Type == "noauth"
                    ? $"Inherits from \"{source}\", which has no auth."
                    : $"Using {AuthSettings.Describe(effective.Type)} from \"{source}\".";
            return;
        }
        AuthNote = Auth.IsSupported ? "" : Unsupported(Auth.Type);
    }

    /// <summary>Explains why an auth scheme Postman has and this client doesn't
    /// is shown unusable: the inputs are kept so nothing is lost on export
    /// (see <see cref="AuthSettings.IsSupported"/>), but the request sends no auth.</summary>
    private static string Unsupported(string type) =>
        $"This request uses \"{type}\" auth from Postman, which SytaZo can't send. "
        + "The settings are kept so they survive export, but no auth will be added.";

    // URL <-> Params syncing (Postman behaviour)
    // ------------------------------------------------------------

    /// <summary>Splits the query string out of the URL into (key,value),
    /// preserving order and duplicates.</summary>
    private static List<(string Key, string Value)> ParseQuery(string url)
    {
        var list = new List<(string Key, string Value)>();
        // Everything after the first '?' is the query; a URL with no '?' yields an empty list, so
        // its params would all be removed.
        int q = url.IndexOf('?');
        if (q < 0) return list;

        string query = url[(q + 1)..];
        // A fragment ends the query, so "a=1#top" gives a=1 and "#top" never becomes part of a
        // value.
        int hash = query.IndexOf('#');
        if (hash >= 0) query = query[..hash];

        foreach (string pair in query.Split('&'))
        {
            // Empty pairs from "&&" or a trailing '&' are skipped rather than becoming blank rows.
            if (pair.Length == 0) continue;
            int eq = pair.IndexOf('=');
            // A bare key such as "?debug" becomes ("debug", ""), and writing it back gives "debug"
            // again.
            if (eq < 0) list.Add((pair, ""));
            else list.Add((pair[..eq], pair[(eq + 1)..]));
        }
        return list;
    }

    /// <summary>Maps the query string onto the enabled params in order, so
    /// disabled or blank rows are left alone.</summary>
    private void SyncParamsFromUrl()
    {
        // The old flag is restored at the end rather than cleared, so a call made during Load,
        // where _syncing is already true, leaves it as Load set it.
        bool was = _syncing;
        _syncing = true;

        var fromUrl = ParseQuery(Url);
        // Only enabled, filled rows take part; the i-th query pair overwrites the i-th such row,
        // so disabled rows keep their place and content.
        var current = Params.Filled.Where(p => p.Enabled).ToList();

        for (int i = 0; i < fromUrl.Count; i++)
        {
            if (i < current.Count)
            {
                current[i].Key = fromUrl[i].Key;
                current[i].Value = fromUrl[i].Value;
            }
            else
            {
                Params.AddFilled(new KeyValueItem(fromUrl[i].Key, fromUrl[i].Value, true));
            }
        }
        // Surplus enabled rows are removed: with two pairs in the URL and three enabled rows, the
        // third row goes.
        for (int i = fromUrl.Count; i < current.Count; i++)
        {
            Params.Remove(current[i]);
        }

        _syncing = was;
        UpdateHeaders();
    }

    /// <summary>Rebuilds the URL query as enabled params change. Disabled
    /// or blank rows aren't sent with the request, so they don't belong in
    /// a URL you'd copy or share either.</summary>
    private void SyncUrlFromParams()
    {
        // Setting Url below would fire OnUrlChanged, which must not parse the URL straight back
        // into Params while they are being edited.
        _syncing = true;

        string url = Url;
        int q = url.IndexOf('?');
        // The '#' is looked for from the '?' on. With "x?a=1#f", baseUrl is "x" and the fragment
        // "#f" is put back after the new query.
        int hash = url.IndexOf('#', q >= 0 ? q : 0);

        string fragment = hash >= 0 ? url[hash..] : "";
        string baseUrl = q >= 0 ? url[..q] : (hash >= 0 ? url[..hash] : url);

        // An empty value writes just the key, so a=1 and b="" give "a=1&b". Keys and values are
        // joined as typed, without escaping.
        string query = string.Join("&",
            Params.Filled.Where(p => p.Enabled).Select(p =>
                p.Value.Length > 0
                    ? p.Key + "=" + p.Value
                    : p.Key));

        // With no enabled params the '?' is dropped as well: "x?a=1" becomes "x".
        Url = (query.Length > 0 ? baseUrl + "?" + query : baseUrl) + fragment;
        _syncing = false;
    }

    // Send
    // ------------------------------------------------------------

    private bool CanSend() => !IsSending;

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        IsSending = true;
        // A new source is made for each send. CanSend blocks a second send while one is running,
        // so only one exists at a time.
        _cts = new CancellationTokenSource();

        try
        {
            // A detached clone of this tab: what the user sends is what is
            // shown, and nothing later folds a shared object back into it.
            ExecutionResult result =
                await _main.ExecuteAsync(ToRequestData(), SourceNode, _cts.Token);

            // A result without a response is shown as an error panel, with fallbacks for a missing
            // title or detail.
            Response = result.Response != null
                ? new ResponseViewModel(result.Response, result.Tests, result.ExtractNotes)
                : ResponseViewModel.FromError(result.ErrorTitle ?? "Error", result.ErrorDetail ?? "");
        }
        finally
        {
            // The source is cleared along with being disposed, so Cancel after the send does
            // nothing instead of touching a disposed object.
            _cts.Dispose();
            _cts = null;
            IsSending = false;
        }
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    [RelayCommand]
    private void Beautify()
    {
        if (Formatter.TryFormat(RawBody, RawLanguage, out string formatted))
        {
            RawBody = formatted;
            return;
        }
        MessageBox.Show($"The body isn't valid {RawLanguage.ToUpperInvariant()},"
            + " so it can't be formatted.",
            "Beautify", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    [RelayCommand]
    private void BrowseBinaryFile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "All files (*.*)|*.*" };
        if (dialog.ShowDialog() == true)
        {
            BinaryFilePath = dialog.FileName;
        }
    }

    [RelayCommand]
    private void BrowseFormFile(KeyValueItem? item)
    {
        if (item == null) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "All files (*.*)|*.*" };
        if (dialog.ShowDialog() != true) return;
        // Choosing a file makes the row a file part. A row with no key gets "file", so it is not
        // dropped as blank.
        item.Type = "file";
        item.Value = dialog.FileName;
        if (item.Key.Length == 0) item.Key = "file";
    }

    [RelayCommand]
    private void CopyAsCurl()
    {
        // What the request currently shows, not what is stored: edits that have
        // not been saved yet count too.
        RequestData data = ToRequestData();
        // The auth that will actually be sent: one set to inherit is pulled
        // from the folders above.
        AuthSettings auth = MainViewModel.EffectiveAuth(SourceNode, Auth).Auth;
        // Variables are resolved against the request's place in the tree, the same as when it is
        // sent.
        string command = CurlConverter.ToCurl(data, auth, _main.BuildResolver(SourceNode));
        try
        {
            // The clipboard can be held by another process and throw, so a failure is reported
            // instead of crashing.
            Clipboard.SetText(command);
            _main.StatusMessage = "cURL command copied to the clipboard.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Copy failed");
        }
    }
}
