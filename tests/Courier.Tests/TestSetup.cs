/*
 * Shared helpers: a module initializer points the app's data folder at a throwaway directory
 * before any test runs, Rows and Vars build enabled key-value rows and a single-list resolver, and
 * TempDir gives one test a folder.
 */
using System.Runtime.CompilerServices;
using Courier.Models;
using Courier.Services;

namespace Courier.Tests;

internal static class TestSetup
{
    /// <summary>WorkspaceStore reads SYTAZO_DATA_DIR once, so it is set before any test can touch it.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // One new folder per test run, removed at process exit; an IOException there is ignored.
        var dir = Directory.CreateTempSubdirectory("sytazo-data-").FullName;
        Environment.SetEnvironmentVariable("SYTAZO_DATA_DIR", dir);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(dir, true); } catch (IOException) { }
        };
    }

    public static KeyValueItem[] Rows(params (string Key, string Value)[] rows) =>
        rows.Select(r => new KeyValueItem(r.Key, r.Value)).ToArray();

    public static VariableResolver Vars(params (string Key, string Value)[] rows) => new(Rows(rows));
}

internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("sytazo-test-").FullName;

    public void Dispose() => Directory.Delete(Path, true);
}
