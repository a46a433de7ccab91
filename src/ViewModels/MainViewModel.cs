using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Courier.Licensing;
using Courier.Models;
using Courier.Services;
using Courier.Views;
using Microsoft.Win32;

namespace Courier.ViewModels;

/// <summary>
/// The centre of the program: loads the workspace, holds the collections, environments, tabs and
/// history, and owns the one send path that the tabs and the runner share, so the licence, auth,
/// variables, checks and history apply to every request alike.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>Heads <see cref="Environments"/> so "no environment" can be picked like any other.</summary>
    private readonly EnvironmentModel _noEnvironment = new() { Name = "No environment", IsPlaceholder = true };

    public AppSettings Settings { get; private set; }
    public WorkspaceStore Store { get; } = new();
    public HttpService Http { get; }
    public LicenseManager License { get; } = new(WorkspaceStore.AppDataDir);

    /// <summary>Files that couldn't be read at start-up; App shows them once the window is up.</summary>
    public List<string> LoadErrors { get; } = new();

    public ObservableCollection<CollectionModel> Collections { get; } = new();
    public ObservableCollection<EnvironmentModel> Environments { get; } = new();
    public EnvironmentModel Globals { get; private set; } = new();
    public ObservableCollection<RequestTabViewModel> Tabs { get; } = new();

    /// <summary>Newest first, trimmed to <see cref="AppSettings.MaxHistory"/>.</summary>
    public ObservableCollection<HistoryEntry> History { get; }

    [ObservableProperty] private EnvironmentModel? _selectedEnvironment;
    [ObservableProperty] private RequestTabViewModel? _selectedTab;
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private string _filterText = "";

    public MainViewModel()
    {
        Settings = WorkspaceStore.LoadSettings();
        Http = new HttpService(Settings);
        LoadWorkspace();
        History = new ObservableCollection<HistoryEntry>(WorkspaceStore.LoadHistory());
        NewTab();
    }

    private void LoadWorkspace()
    {
        try { Store.UseWorkspace(Settings.WorkspaceFolder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A workspace folder that can't be used must not stop the program from starting.
            LoadErrors.Add($"{Settings.WorkspaceFolder}: {ex.Message} SytaZo uses the default workspace instead.");
            Store.UseWorkspace(null);
        }
        Collections.Clear();
        foreach (var c in Store.LoadCollections(LoadErrors)) Collections.Add(c);
        Globals = Store.LoadGlobals(LoadErrors);

        // Clearing the list can make the selector set SelectedEnvironment to null, so the saved id
        // is read first.
        var activeId = Settings.ActiveEnvironmentId;
        Environments.Clear();
        Environments.Add(_noEnvironment);
        foreach (var env in Store.LoadEnvironments(LoadErrors)) Environments.Add(env);
        SelectedEnvironment = Environments.FirstOrDefault(e => e.Id == activeId) ?? _noEnvironment;
    }

    partial void OnSelectedEnvironmentChanged(EnvironmentModel? value)
    {
        if (value is not null) Settings.ActiveEnvironmentId = value.IsPlaceholder ? "" : value.Id;
    }

    partial void OnSelectedTabChanged(RequestTabViewModel? oldValue, RequestTabViewModel? newValue)
    {
        if (oldValue is not null) oldValue.IsActive = false;
        if (newValue is not null) newValue.IsActive = true;
    }

    partial void OnFilterTextChanged(string value)
    {
        foreach (var c in Collections) ApplyFilter(c, value.Trim());
    }

    /// <summary>
    /// A node stays visible when its name or a descendant's contains the filter, and folders with
    /// a match below are expanded; an empty filter is contained in every name, so all show.
    /// </summary>
    private static bool ApplyFilter(CollectionNode node, string filter)
    {
        var visible = node.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase);
        if (node is FolderNode folder)
        {
            var below = false;
            foreach (var child in folder.Children) below |= ApplyFilter(child, filter);
            if (below && filter.Length > 0) folder.IsExpanded = true;
            visible |= below;
        }
        node.IsVisible = visible;
        return visible;
    }

    // --- sending ---

    /// <summary>
    /// The one send path: the licence first, then auth and variables for the request's place in
    /// the tree, the send with the configured timeout, the checks, the extracted variables, and
    /// a history entry for every send that went out.
    /// </summary>
    public async Task<ExecutionResult> ExecuteAsync(RequestData data, RequestNode? node, CancellationToken ct)
    {
        var license = License.Status;
        if (!license.CanSend)
            return new ExecutionResult { Request = data, ErrorTitle = license.Summary, ErrorDetail = license.Detail };

        var (auth, _) = EffectiveAuth(node, data.Auth);
        var vars = BuildResolver(node);
        HttpRequestMessage message;
        try { message = HttpService.Build(data, auth, vars); }
        catch (Exception ex) when (ex is ArgumentException or FileNotFoundException or FormatException)
        {
            return new ExecutionResult { Request = data, ErrorTitle = "The request can't be sent", ErrorDetail = ex.Message };
        }

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (Settings.TimeoutSeconds > 0) timeout.CancelAfter(TimeSpan.FromSeconds(Settings.TimeoutSeconds));
        var sw = Stopwatch.StartNew();
        ResponseResult response;
        try
        {
            using (message) response = await Http.SendAsync(message, timeout.Token);
        }
        catch (Exception ex)
        {
            // Any failure on the way is reported in the tab or the runner row rather than thrown.
            var cancelled = ct.IsCancellationRequested;
            var (title, detail) = cancelled ? ("Cancelled", "The request was cancelled.")
                : ex is OperationCanceledException ? ("Timed out", $"No response came within {Settings.TimeoutSeconds} seconds. The timeout can be changed in Settings.")
                : HttpService.Explain(ex);
            AddHistory(new HistoryEntry { Request = data.Clone(), Error = title + ": " + detail, DurationMs = sw.ElapsedMilliseconds });
            return new ExecutionResult { Request = data, ErrorTitle = title, ErrorDetail = detail, Cancelled = cancelled };
        }

        var tests = ResponseChecks.RunTests(data.Tests, response, vars);
        var notes = SaveExtracts(ResponseChecks.RunExtracts(data.Extracts, response), node?.Collection);
        AddHistory(new HistoryEntry { Request = data.Clone(), StatusCode = response.StatusCode, DurationMs = response.ElapsedMs });
        return new ExecutionResult { Request = data, Response = response, Tests = tests, ExtractNotes = notes };
    }

    /// <summary>
    /// Sets each extracted variable in its scope and saves what changed; every extract leaves a
    /// note saying where its value went, or why it went nowhere.
    /// </summary>
    private List<string> SaveExtracts(List<ExtractOutcome> outcomes, CollectionModel? collection)
    {
        var notes = new List<string>();
        var env = SelectedEnvironment is { IsPlaceholder: false } selected ? selected : null;
        var changed = new HashSet<object>();
        foreach (var x in outcomes)
        {
            var name = x.Rule.Variable.Trim();
            if (x.Error is not null)
            {
                notes.Add($"{name} was not set: {x.Error}");
                continue;
            }
            (object? owner, KeyValueList? target, string where) = x.Rule.Scope switch
            {
                "collection" => (collection, collection?.Variables, $"the collection \"{collection?.Name}\""),
                "globals" => (Globals, Globals.Variables, "the globals"),
                _ => ((object?)env, env?.Variables, $"the environment \"{env?.Name}\""),
            };
            if (owner is null || target is null)
            {
                notes.Add(x.Rule.Scope == "collection"
                    ? $"{name} was not saved: the request isn't in a collection."
                    : $"{name} was not saved: no environment is selected.");
                continue;
            }
            target.Set(name, x.Value);
            changed.Add(owner);
            notes.Add($"{name} = {x.Value} (saved in {where})");
        }
        foreach (var owner in changed)
        {
            if (owner is CollectionModel c) TrySave(c);
            else SaveEnvironment((EnvironmentModel)owner);
        }
        return notes;
    }

    private void AddHistory(HistoryEntry entry)
    {
        History.Insert(0, entry);
        while (History.Count > Math.Max(Settings.MaxHistory, 0)) History.RemoveAt(History.Count - 1);
        TryWrite(() => WorkspaceStore.SaveHistory(History));
    }

    /// <summary>
    /// The auth a request really sends: its own, or for Inherit that of the first folder above it
    /// that isn't Inherit, named as the source. With nothing to inherit from there is no auth.
    /// </summary>
    public static (AuthSettings Auth, string? Source) EffectiveAuth(RequestNode? node, AuthSettings auth)
    {
        if (auth.Type != AuthSettings.Inherit) return (auth, null);
        for (var folder = node?.Parent; folder != null; folder = folder.Parent)
            if (folder.Auth.Type != AuthSettings.Inherit) return (folder.Auth, folder.Name);
        return (new AuthSettings { Type = AuthSettings.None }, null);
    }

    /// <summary>The selected environment, the request's collection, then the globals: the first that defines a name wins.</summary>
    public VariableResolver BuildResolver(RequestNode? node) => new(
        SelectedEnvironment is { IsPlaceholder: false } env ? env.Variables.Active : null,
        node?.Collection?.Variables.Active,
        Globals.Variables.Active);

    // --- tabs and history ---

    private void AddTab(RequestTabViewModel tab)
    {
        Tabs.Add(tab);
        SelectedTab = tab;
    }

    /// <summary>"Untitled request" is the name RequestTabViewModel.Save replaces with a suggestion.</summary>
    [RelayCommand]
    private void NewTab() => AddTab(new RequestTabViewModel(this, null, new RequestData(), "Untitled request"));

    /// <summary>Selects the tab already open on the request, so one request never has two editors.</summary>
    public void OpenRequest(RequestNode node)
    {
        var tab = Tabs.FirstOrDefault(t => t.SourceNode == node);
        if (tab is null) AddTab(new RequestTabViewModel(this, node, node.Data.Clone(), node.Name));
        else SelectedTab = tab;
    }

    [RelayCommand]
    private void CloseTab(RequestTabViewModel? tab)
    {
        if (tab is null) return;
        if (tab.IsDirty && !Dialogs.Confirm($"\"{tab.Name}\" has unsaved changes. Close it anyway?")) return;
        tab.CancelCommand.Execute(null);
        var index = Tabs.IndexOf(tab);
        Tabs.Remove(tab);
        if (SelectedTab is null || SelectedTab == tab)
            SelectedTab = Tabs.Count > 0 ? Tabs[Math.Min(index, Tabs.Count - 1)] : null;
    }

    [RelayCommand]
    private void OpenHistory(HistoryEntry? entry)
    {
        if (entry is not null)
            AddTab(new RequestTabViewModel(this, null, entry.Request.Clone(), $"{entry.Request.Method} {entry.Request.Url}"));
    }

    [RelayCommand]
    private void DeleteHistory(HistoryEntry? entry)
    {
        if (entry is not null && History.Remove(entry)) TryWrite(() => WorkspaceStore.SaveHistory(History));
    }

    /// <summary>Asks only when a tab holds unsaved changes.</summary>
    public bool ConfirmExit()
    {
        var dirty = Tabs.Count(t => t.IsDirty);
        return dirty == 0 || Dialogs.Confirm(dirty == 1
            ? "A tab has unsaved changes. Close SytaZo anyway?"
            : $"{dirty} tabs have unsaved changes. Close SytaZo anyway?");
    }

    // --- collections and the tree ---

    [RelayCommand]
    private void NewCollection()
    {
        var name = Dialogs.Prompt("New collection", "Collection name:", "New Collection");
        if (string.IsNullOrWhiteSpace(name)) return;
        var collection = new CollectionModel { Name = name.Trim() };
        if (TrySave(collection)) Collections.Add(collection);
    }

    /// <summary>Writes the request's collection; a failure is shown and gives false, so the tab stays dirty.</summary>
    public bool SaveCollectionOf(RequestNode node) => node.Collection is { } c && TrySave(c);

    private bool TrySave(CollectionModel c) => TryWrite(() => Store.SaveCollection(c));

    /// <summary>Disk errors are shown rather than thrown, so the window that asked stays usable.</summary>
    private static bool TryWrite(Action write)
    {
        try
        {
            write();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            Dialogs.Error("SytaZo couldn't write the file: " + ex.Message);
            return false;
        }
    }

    public void TreeAction(string action, CollectionNode node)
    {
        switch (action)
        {
            case "NewRequest" when node is FolderNode folder:
                if (Prompt("New request", "Request name:", "New Request") is not { } requestName) return;
                var request = new RequestNode { Name = requestName };
                folder.Add(request);
                folder.IsExpanded = true;
                if (SaveCollectionOf(request)) OpenRequest(request);
                break;

            case "NewFolder" when node is FolderNode folder:
                if (Prompt("New folder", "Folder name:", "New Folder") is not { } folderName) return;
                folder.Add(new FolderNode { Name = folderName });
                folder.IsExpanded = true;
                TrySave(folder.Collection!);
                break;

            case "Rename":
                if (Prompt("Rename", "New name:", node.Name) is not { } newName) return;
                node.Name = newName;
                foreach (var tab in Tabs.Where(t => t.SourceNode == node)) tab.Name = newName;
                TrySave(node.Collection!);
                break;

            case "Duplicate" when node is RequestNode { Parent: { } parent } original:
                var copy = new RequestNode
                {
                    Name = original.Name + " Copy",
                    Description = original.Description,
                    Data = original.Data.Clone(),
                    HasScripts = original.HasScripts,
                    Original = original.Original?.DeepClone() as JsonObject,
                };
                // Postman ids must stay unique, so the copy doesn't take the original's.
                copy.Original?.Remove("id");
                parent.Insert(parent.Children.IndexOf(original) + 1, copy);
                TrySave(copy.Collection!);
                break;

            case "Delete":
                Delete(node);
                break;

            case "Edit" when node is FolderNode folder:
                if (!Dialogs.EditFolderSettings(folder)) return;
                TrySave(folder.Collection!);
                // Inherited auth may have changed for any open request.
                foreach (var tab in Tabs) tab.UpdateAuthNote();
                break;

            case "Run" when node is FolderNode folder:
                new RunnerWindow(new RunnerViewModel(this, folder)).Show();
                break;
        }
    }

    private static string? Prompt(string title, string prompt, string initial) =>
        Dialogs.Prompt(title, prompt, initial) is { } text && text.Trim().Length > 0 ? text.Trim() : null;

    private void Delete(CollectionNode node)
    {
        if (!Dialogs.Confirm(node is CollectionModel
                ? $"Delete the collection \"{node.Name}\"?\n\nThe file goes to the Recycle Bin."
                : $"Delete \"{node.Name}\"?"))
            return;

        var removed = node is FolderNode folder ? folder.Descendants().OfType<RequestNode>().ToList() : [(RequestNode)node];
        if (node is CollectionModel collection)
        {
            if (!TryWrite(() => Store.DeleteCollection(collection))) return;
            Collections.Remove(collection);
        }
        else
        {
            var owner = node.Collection!;
            node.Parent!.Children.Remove(node);
            TrySave(owner);
        }
        // Open tabs keep their content as unsaved requests.
        foreach (var tab in Tabs.Where(t => t.SourceNode is { } n && removed.Contains(n))) tab.Detach();
    }

    // --- import ---

    [RelayCommand]
    private void Import()
    {
        var dialog = new OpenFileDialog { Filter = "Postman files (*.json)|*.json|All files (*.*)|*.*", Multiselect = true };
        if (dialog.ShowDialog() == true) ImportFiles(dialog.FileNames);
    }

    /// <summary>
    /// Collections are added and saved into the workspace; an environment is added, or merged
    /// into the one with the same id; a globals file is merged into the globals.
    /// </summary>
    public void ImportFiles(IEnumerable<string> files)
    {
        var imported = new List<string>();
        var failed = new List<string>();
        foreach (var file in files)
        {
            try
            {
                var text = File.ReadAllText(file);
                if (JsonNode.Parse(text) is JsonObject root && root["values"] is JsonArray && root["info"] is null)
                    imported.Add(ImportEnvironment(PostmanFormat.ReadEnvironment(text)));
                else
                {
                    var collection = PostmanFormat.ReadCollection(text);
                    Store.SaveCollection(collection);
                    Collections.Add(collection);
                    imported.Add($"the collection \"{collection.Name}\"");
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or System.Text.Json.JsonException)
            {
                failed.Add($"{Path.GetFileName(file)}: {ex.Message}");
            }
        }
        if (failed.Count > 0) Dialogs.Error("SytaZo couldn't import these files:\n\n" + string.Join("\n", failed));
        StatusMessage = imported.Count > 0 ? "Imported " + string.Join(", ", imported) + "." : "Nothing was imported.";
    }

    private string ImportEnvironment(EnvironmentModel env)
    {
        var target = env.IsGlobals ? Globals : Environments.FirstOrDefault(e => !e.IsPlaceholder && e.Id == env.Id);
        if (target is null)
        {
            Store.SaveEnvironment(env);
            Environments.Add(env);
            return $"the environment \"{env.Name}\"";
        }
        foreach (var v in env.Variables.Filled) target.Variables.Set(v.Key, v.Value);
        Store.SaveEnvironment(target);
        return env.IsGlobals ? "the globals" : $"the environment \"{target.Name}\" (merged)";
    }

    [RelayCommand]
    private void ImportCurl()
    {
        var text = Dialogs.Prompt("Import cURL", "Paste a cURL command:", "", multiline: true);
        if (string.IsNullOrWhiteSpace(text)) return;
        try
        {
            var data = CurlConverter.Parse(text);
            AddTab(new RequestTabViewModel(this, null, data, $"{data.Method} {data.Url}"));
        }
        catch (FormatException ex)
        {
            Dialogs.Error(ex.Message);
        }
    }

    // --- environments ---

    public void AddEnvironment(EnvironmentModel env)
    {
        Environments.Add(env);
        SaveEnvironment(env);
    }

    public void RemoveEnvironment(EnvironmentModel env)
    {
        if (!TryWrite(() => Store.DeleteEnvironment(env))) return;
        if (SelectedEnvironment == env) SelectedEnvironment = _noEnvironment;
        Environments.Remove(env);
    }

    public void SaveEnvironment(EnvironmentModel env) => TryWrite(() => Store.SaveEnvironment(env));

    /// <summary>The same safe name the workspace gives its own files.</summary>
    public static string MakeFileName(string name) => WorkspaceStore.SafeFileName(name);

    [RelayCommand]
    private void ManageEnvironments() =>
        new EnvironmentManagerWindow(this) { Owner = Application.Current?.MainWindow }.ShowDialog();

    // --- settings, licence, updates ---

    public void SaveSettings() => TryWrite(() => WorkspaceStore.SaveSettings(Settings));

    [RelayCommand]
    private void OpenSettings()
    {
        var copy = Settings.Clone();
        if (new SettingsWindow(this, copy) { Owner = Application.Current?.MainWindow }.ShowDialog() == true)
            ApplySettings(copy);
    }

    /// <summary>
    /// A changed workspace folder reloads the workspace; tabs open on requests of the old one
    /// keep their content as unsaved requests.
    /// </summary>
    private void ApplySettings(AppSettings settings)
    {
        var reload = settings.WorkspaceFolder != Settings.WorkspaceFolder;
        Settings = settings;
        Http.Configure(settings);
        if (reload)
        {
            foreach (var tab in Tabs.Where(t => t.IsSaved)) tab.Detach();
            LoadErrors.Clear();
            LoadWorkspace();
            if (LoadErrors.Count > 0) Dialogs.Error("Some files couldn't be loaded:\n\n" + string.Join("\n", LoadErrors));
        }
        SaveSettings();
        StatusMessage = "Settings saved.";
    }

    [RelayCommand]
    private void ClearCookies()
    {
        Http.ClearCookies();
        StatusMessage = "Cookies cleared.";
    }

    [RelayCommand]
    private void OpenLicense() =>
        new LicenseWindow(License) { Owner = Application.Current?.MainWindow }.ShowDialog();

    [RelayCommand]
    private void OpenAbout() =>
        new AboutWindow(this) { Owner = Application.Current?.MainWindow }.ShowDialog();

    public void ActivateFromLink(string key)
    {
        try
        {
            var info = License.Activate(key);
            MessageBox.Show($"Thank you! SytaZo is now licensed to {info.LicensedTo}.", "Licence activated",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) when (ex is LicenseException or IOException or UnauthorizedAccessException)
        {
            Dialogs.Error(ex.Message);
        }
    }

    [RelayCommand]
    private Task CheckForUpdatesNow() => CheckForUpdatesAsync(true);

    /// <summary>
    /// The automatic check runs at most once a day and only while switched on, and stays silent
    /// unless there is a newer version; the one the user asks for always says what it found.
    /// </summary>
    public async Task CheckForUpdatesAsync(bool interactive)
    {
        if (!UpdateChecker.IsConfigured) return;
        if (!interactive && (!Settings.CheckForUpdates
                             || Settings.LastUpdateCheck is { } last && DateTime.Now - last < TimeSpan.FromDays(1)))
            return;

        UpdateInfo? update;
        try
        {
            update = await UpdateChecker.CheckAsync(ProductInfo.UpdateFeedUrl);
        }
        catch (Exception ex)
        {
            // Offline or a broken feed: only a check the user asked for reports it.
            if (interactive) Dialogs.Error("SytaZo couldn't check for updates: " + ex.Message);
            return;
        }
        Settings.LastUpdateCheck = DateTime.Now;
        SaveSettings();

        if (update is null)
        {
            if (interactive)
                MessageBox.Show($"SytaZo {ProductInfo.VersionText} is the newest version.", "SytaZo",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (Dialogs.Confirm($"SytaZo {update.Version} is available (you have {ProductInfo.VersionText}). Open its page?"))
            OpenUrl(update.Url);
    }

    /// <summary>Opens the default browser.</summary>
    public static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Dialogs.Error($"SytaZo couldn't open {url}: {ex.Message}");
        }
    }
}
