/*
 * Maps the app's data onto disk. Settings and history live directly in the app data directory,
 * while collections, environments and globals live in a workspace folder that UseWorkspace selects
 * and creates. Collections and environments are converted through PostmanFormat, settings and
 * history through System.Text.Json. Every save goes through WriteAtomic, and both delete methods
 * send files to the recycle bin. The collection and environment load methods add per-file errors
 * to the caller's list instead of throwing, and they need UseWorkspace first, because enumerating
 * a missing folder throws.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Courier.Models;
using Microsoft.VisualBasic.FileIO;

namespace Courier.Services;

public sealed class WorkspaceStore
{
    /// <summary>
    /// Relaxed escaping leaves non-ASCII characters and characters such as &lt; or &amp; unescaped
    /// in the settings and history files.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    // SYTAZO_DATA_DIR lets the app run against any data directory.
    public static string AppDataDir { get; } =
        Environment.GetEnvironmentVariable("SYTAZO_DATA_DIR") is { Length: > 0 } custom
            ? custom
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SytaZo");

    /// <summary>
    /// One-time rename migration: the data folder inside AppData is moved from
    /// an old name to the current one. If the new directory already exists, or a
    /// custom data directory is set, the old one is left alone.
    /// </summary>
    public static void MigrateFromOldName()
    {
        // A custom data directory is never the target of the move, so the migration is skipped
        // entirely.
        if (Environment.GetEnvironmentVariable("SYTAZO_DATA_DIR") is { Length: > 0 }) return;
        // An existing current directory wins, and old data is never merged into it.
        if (Directory.Exists(AppDataDir)) return;
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Names are tried in order and only the first existing one is moved; later candidates are
        // ignored even if that move fails.
        foreach (string old in new[] { "Welbevio Courier", "Courier" })
        {
            string oldDir = Path.Combine(appData, old);
            if (!Directory.Exists(oldDir)) continue;
            // A failed move, such as one blocked by locked files or missing permission, is
            // swallowed, and the app carries on without the old data.
            try { Directory.Move(oldDir, AppDataDir); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return;
        }
    }

    /// <summary>Whether the data directory variable actually overrode the default.</summary>
    public static bool IsCustomDataDir =>
        Environment.GetEnvironmentVariable("SYTAZO_DATA_DIR") is { Length: > 0 };

    public static string DefaultWorkspaceDir => Path.Combine(AppDataDir, "Workspace");

    /// <summary>
    /// Starts at the default so that the path properties resolve before UseWorkspace is called.
    /// </summary>
    public string WorkspaceDir { get; private set; } = DefaultWorkspaceDir;
    private string CollectionsDir => Path.Combine(WorkspaceDir, "collections");
    private string EnvironmentsDir => Path.Combine(WorkspaceDir, "environments");
    private string GlobalsPath => Path.Combine(WorkspaceDir, "globals.postman_globals.json");
    /// <summary>
    /// Settings and history sit outside the workspace, so switching workspace does not affect them.
    /// </summary>
    private static string SettingsPath => Path.Combine(AppDataDir, "settings.json");
    private static string HistoryPath => Path.Combine(AppDataDir, "history.json");

    public void UseWorkspace(string? folder)
    {
        // A blank or whitespace-only folder selects the default, so "  " resolves to
        // AppDataDir\Workspace.
        WorkspaceDir = string.IsNullOrWhiteSpace(folder) ? DefaultWorkspaceDir : folder;
        // Creating both subfolders here lets the load methods enumerate them without existence
        // checks.
        Directory.CreateDirectory(CollectionsDir);
        Directory.CreateDirectory(EnvironmentsDir);
    }

    // --- settings / history ---

    public static AppSettings LoadSettings()
    {
        // Any read or parse failure, such as a corrupt file, silently yields defaults, and a JSON
        // null literal also maps to defaults through ??.
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), JsonOptions) ?? new();
        }
        catch (Exception) { }
        return new AppSettings();
    }

    public static void SaveSettings(AppSettings settings) =>
        WriteAtomic(SettingsPath, JsonSerializer.Serialize(settings, JsonOptions));

    /// <summary>
    /// Same fallback as settings: a missing, corrupt or null history file gives an empty list.
    /// </summary>
    public static List<HistoryEntry> LoadHistory()
    {
        try
        {
            if (File.Exists(HistoryPath))
                return JsonSerializer.Deserialize<List<HistoryEntry>>(File.ReadAllText(HistoryPath), JsonOptions) ?? new();
        }
        catch (Exception) { }
        return new List<HistoryEntry>();
    }

    public static void SaveHistory(IEnumerable<HistoryEntry> history) =>
        WriteAtomic(HistoryPath, JsonSerializer.Serialize(history, JsonOptions));

    // --- collections ---

    public List<CollectionModel> LoadCollections(List<string> errors)
    {
        var collections = new List<CollectionModel>();
        // Files are read in path order, so errors are reported in a stable order; the result is
        // then re-sorted by display name.
        foreach (string file in Directory.EnumerateFiles(CollectionsDir, "*.json").OrderBy(f => f))
        {
            try
            {
                var c = PostmanFormat.ReadCollection(File.ReadAllText(file));
                // Recording the source path makes a later SaveCollection overwrite this file
                // instead of creating a new one.
                c.FilePath = file;
                collections.Add(c);
            }
            catch (Exception ex) { errors.Add($"{Path.GetFileName(file)}: {ex.Message}"); }
        }
        // Culture-aware, case-insensitive sort, so "alpha" comes before "Beta".
        return collections.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public void SaveCollection(CollectionModel c)
    {
        // A file name is derived from the display name only once, so renaming the collection later
        // keeps the old file name.
        if (string.IsNullOrEmpty(c.FilePath))
            c.FilePath = UniquePath(CollectionsDir, c.Name, ".postman_collection.json");
        WriteAtomic(c.FilePath, PostmanFormat.WriteCollection(c));
    }

    public void DeleteCollection(CollectionModel c) => Recycle(c.FilePath);

    // --- environments ---

    public List<EnvironmentModel> LoadEnvironments(List<string> errors)
    {
        var envs = new List<EnvironmentModel>();
        // Unlike collections, these files are not path-sorted, so error messages follow
        // enumeration order.
        foreach (string file in Directory.EnumerateFiles(EnvironmentsDir, "*.json"))
        {
            try
            {
                var e = PostmanFormat.ReadEnvironment(File.ReadAllText(file));
                e.FilePath = file;
                // Files in this folder are never treated as globals.
                e.IsGlobals = false;
                envs.Add(e);
            }
            catch (Exception ex) { errors.Add($"{Path.GetFileName(file)}: {ex.Message}"); }
        }
        return envs.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public void SaveEnvironment(EnvironmentModel env)
    {
        // Globals always go to the fixed globals path, which overrides any FilePath already set on
        // the model.
        if (env.IsGlobals)
            env.FilePath = GlobalsPath;
        else if (string.IsNullOrEmpty(env.FilePath))
            env.FilePath = UniquePath(EnvironmentsDir, env.Name, ".postman_environment.json");
        WriteAtomic(env.FilePath, PostmanFormat.WriteEnvironment(env));
    }

    public void DeleteEnvironment(EnvironmentModel env) => Recycle(env.FilePath);

    public EnvironmentModel LoadGlobals(List<string> errors)
    {
        if (File.Exists(GlobalsPath))
        {
            try
            {
                var g = PostmanFormat.ReadEnvironment(File.ReadAllText(GlobalsPath));
                g.Name = "Globals";
                g.IsGlobals = true;
                g.FilePath = GlobalsPath;
                return g;
            }
            catch (Exception ex) { errors.Add($"globals: {ex.Message}"); }
        }
        // A missing or unreadable globals file yields an empty globals set that points at the
        // fixed path, so the first save creates the file.
        return new EnvironmentModel { Name = "Globals", IsGlobals = true, FilePath = GlobalsPath };
    }

    // --- helpers ---

    /// <summary>A display name made safe to use as a file name, also for exported files.</summary>
    public static string SafeFileName(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Each invalid file-name character becomes an underscore, so on Windows "a/b:c" turns into
        // "a_b_c".
        string safe = new(name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
        safe = safe.Trim();
        // A name that is empty or only whitespace falls back to "untitled".
        if (safe.Length == 0) safe = "untitled";
        if (safe.Length > 80) safe = safe[..80];
        return safe;
    }

    private static string UniquePath(string dir, string name, string extension)
    {
        string safe = SafeFileName(name);
        string path = Path.Combine(dir, safe + extension);
        // Numbering starts at 2, so if "Api" already exists the next file is "Api (2)", then "Api
        // (3)".
        int n = 2;
        while (File.Exists(path))
        {
            path = Path.Combine(dir, $"{safe} ({n}){extension}");
            n++;
        }
        return path;
    }

    public static void WriteAtomic(string path, string content)
    {
        // Creates the parent folder, for example the app data directory on the first settings
        // save.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Content goes to a sibling temp file that then replaces the target, so a crash mid-write
        // leaves the old file intact instead of a truncated one.
        string tmp = path + ".tmp";
        // UTF-8 without a byte-order mark.
        File.WriteAllText(tmp, content, new UTF8Encoding(false));
        File.Move(tmp, path, true);
    }

    private static void Recycle(string path)
    {
        // Unsaved items with an empty path, and files already gone, are a no-op.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
        // The Visual Basic file-system API is used because System.IO has no recycle-bin delete; a
        // dialog appears only on errors.
        FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
    }
}
