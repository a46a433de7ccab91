/*
 * Round-trips what WorkspaceStore keeps on disk: collections in the workspace's collections
 * folder, environments and globals, and the app-level settings and history. Each test instance
 * gets its own workspace through UseWorkspace in the constructor, while settings and history go to
 * the app data folder set up in TestSetup. The tests pin that fields the model doesn't hold
 * survive a save, that cleared rows stay cleared, and that a file which isn't a collection is
 * reported while the others still load.
 */
using System.Text.Json.Nodes;
using Courier.Models;
using Courier.Services;
using Xunit;

namespace Courier.Tests;

public sealed class WorkspaceTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly WorkspaceStore _store = new();
    /// <summary>
    /// Loading appends per-file errors here instead of throwing; the tests check it stays empty.
    /// </summary>
    private readonly List<string> _errors = [];

    /// <summary>
    /// UseWorkspace runs before any save or load, so every path resolves inside this test's folder;
    /// the legacy-file test writes into the collections folder before saving anything.
    /// </summary>
    public WorkspaceTests() => _store.UseWorkspace(_dir.Path);

    public void Dispose() => _dir.Dispose();

    private string CollectionsDir => Path.Combine(_dir.Path, "collections");

    [Fact]
    public void A_collection_is_saved_and_loaded_back()
    {
        // Covers every level: collection auth and variables, a folder, and a request with headers,
        // body, its own auth, tests and extracts.
        var c = new CollectionModel { Name = "Shop", Auth = new AuthSettings { Type = AuthSettings.Basic, Username = "ann", Password = "pw" } };
        c.Variables.Set("base", "http://127.0.0.1:5000");
        var folder = new FolderNode { Name = "Orders" };
        c.Add(folder);
        folder.Add(new RequestNode
        {
            Name = "Create",
            Data = new RequestData
            {
                Method = "POST",
                Url = "{{base}}/orders?draft=1",
                Headers = { new("X-Trace", "1"), new("X-Off", "0", false) },
                Body = new BodyData { Mode = BodyData.Raw, Language = "json", RawText = """{"qty":2}""" },
                Auth = new AuthSettings { Type = AuthSettings.Bearer, Token = "{{token}}" },
                Tests = { new TestRule { Source = TestRule.Json, Property = "id", Operator = "exists" } },
                Extracts = { new ExtractRule { Source = "header", Expression = "Location", Variable = "order", Scope = "collection" } },
            },
        });

        _store.SaveCollection(c);
        // LoadCollections reads every collection file in the folder, so Assert.Single also shows
        // the save wrote exactly one file.
        var loaded = Assert.Single(_store.LoadCollections(_errors));

        Assert.Empty(_errors);
        Assert.Equal((c.Id, "Shop"), (loaded.Id, loaded.Name));
        Assert.Equal((AuthSettings.Basic, "ann", "pw"), (loaded.Auth.Type, loaded.Auth.Username, loaded.Auth.Password));
        // Active holds only the enabled, filled rows.
        Assert.Equal([("base", "http://127.0.0.1:5000")], loaded.Variables.Active.Select(v => (v.Key, v.Value)));
        var f = Assert.IsType<FolderNode>(Assert.Single(loaded.Children));
        // A folder given no auth loads back as Inherit.
        Assert.Equal(("Orders", AuthSettings.Inherit), (f.Name, f.Auth.Type));
        var r = Assert.IsType<RequestNode>(Assert.Single(f.Children)).Data;
        Assert.Equal(("POST", "{{base}}/orders?draft=1"), (r.Method, r.Url));
        // Disabled header rows are kept with their flag, not dropped.
        Assert.Equal([("X-Trace", true), ("X-Off", false)], r.Headers.Select(h => (h.Key, h.Enabled)));
        Assert.Equal((BodyData.Raw, "json", """{"qty":2}"""), (r.Body.Mode, r.Body.Language, r.Body.RawText));
        Assert.Equal((AuthSettings.Bearer, "{{token}}"), (r.Auth.Type, r.Auth.Token));
        var t = Assert.Single(r.Tests);
        Assert.Equal((TestRule.Json, "id", "exists"), (t.Source, t.Property, t.Operator));
        var e = Assert.Single(r.Extracts);
        Assert.Equal(("header", "Location", "order", "collection"), (e.Source, e.Expression, e.Variable, e.Scope));
    }

    [Fact]
    public void Fields_the_program_does_not_model_survive_a_save()
    {
        // A collection file in the exchange format with fields the model has no place for; it is
        // loaded, edited and saved over the same path.
        var file = Path.Combine(CollectionsDir, "legacy.postman_collection.json");
        File.WriteAllText(file, """
            {
              "info": { "_postman_id": "abc", "name": "Legacy", "schema": "https://schema.getpostman.com/json/collection/v2.1.0/collection.json" },
              "item": [ {
                "name": "Ping",
                "protocolProfileBehavior": { "disableBodyPruning": true },
                "event": [
                  { "listen": "prerequest", "script": { "exec": ["pm.variables.set('t', 1);"] } },
                  { "listen": "test", "script": { "exec": ["pm.test('by hand', function () {});"] } }
                ],
                "request": { "method": "GET", "url": { "raw": "http://127.0.0.1/ping", "host": ["127", "0", "0", "1"], "path": ["ping"] } },
                "response": [ { "name": "Saved 200", "code": 200, "body": "pong" } ]
              } ]
            }
            """);
        var c = Assert.Single(_store.LoadCollections(_errors));
        var ping = (RequestNode)c.Children[0];
        // The scripts are detected and flagged, not run.
        Assert.True(ping.HasScripts);
        ping.Data.Tests.Add(new TestRule { Source = TestRule.Status, Operator = "equals", Expected = "200" });

        _store.SaveCollection(c);
        // The raw JSON is read from disk to check the kept fields, then reloaded to see that the
        // added test rule was stored.
        var item = JsonNode.Parse(File.ReadAllText(file))!["item"]![0]!;
        var reloaded = (RequestNode)Assert.Single(_store.LoadCollections(_errors)).Children[0];

        // The save goes back to the file it came from, not to a new name.
        Assert.Equal(file, c.FilePath);
        Assert.True(item["protocolProfileBehavior"]!["disableBodyPruning"]!.GetValue<bool>());
        Assert.Equal("Saved 200", item["response"]![0]!["name"]!.GetValue<string>());
        var scripts = item["event"]!.AsArray().SelectMany(e => e!["script"]!["exec"]!.AsArray()).Select(l => l!.GetValue<string>());
        // Only containment is checked, because the added test rule may bring lines of its own.
        Assert.Contains("pm.variables.set('t', 1);", scripts);
        Assert.Contains("pm.test('by hand', function () {});", scripts);
        Assert.Equal("200", Assert.Single(reloaded.Data.Tests).Expected);
        Assert.Empty(_errors);
    }

    [Fact]
    public void Body_rows_deleted_in_the_editor_stay_deleted_after_a_save()
    {
        // A list cleared in the editor must be written as empty, not filled back from what the
        // file held before.
        var c = new CollectionModel { Name = "Forms" };
        var r = new RequestNode { Name = "Login", Data = new RequestData { Method = "POST", Url = "http://127.0.0.1/login" } };
        r.Data.Body = new BodyData { Mode = BodyData.UrlEncodedMode, UrlEncoded = { new("user", "ann") } };
        c.Add(r);
        _store.SaveCollection(c);
        var loaded = Assert.Single(_store.LoadCollections(_errors));
        ((RequestNode)loaded.Children[0]).Data.Body.UrlEncoded.Clear();

        _store.SaveCollection(loaded);

        Assert.Empty(((RequestNode)Assert.Single(_store.LoadCollections(_errors)).Children[0]).Data.Body.UrlEncoded);
    }

    [Fact]
    public void An_environment_value_keeps_its_type_through_a_save()
    {
        // The per-value type survives ReadEnvironment and WriteEnvironment, and Set changes only
        // the value.
        var env = PostmanFormat.ReadEnvironment("""{ "name": "Prod", "values": [ { "key": "pw", "value": "x", "type": "secret", "enabled": true } ] }""");
        env.Variables.Set("pw", "y");

        var value = JsonNode.Parse(PostmanFormat.WriteEnvironment(env))!["values"]![0]!;

        Assert.Equal(("y", "secret"), (value["value"]!.GetValue<string>(), value["type"]!.GetValue<string>()));
    }

    [Fact]
    public void A_file_that_is_not_a_collection_is_reported_and_the_rest_still_load()
    {
        _store.SaveCollection(new CollectionModel { Name = "Good" });
        // An environment file in the collections folder is refused with an error that starts with
        // its file name and a colon.
        File.WriteAllText(Path.Combine(CollectionsDir, "env.json"), """{ "name": "Local", "values": [] }""");

        var loaded = _store.LoadCollections(_errors);

        Assert.Equal("Good", Assert.Single(loaded).Name);
        Assert.StartsWith("env.json: ", Assert.Single(_errors));
    }

    [Fact]
    public void An_environment_and_the_globals_are_saved_and_loaded_back()
    {
        var env = new EnvironmentModel { Name = "Local" };
        env.Variables.Set("host", "127.0.0.1");
        // AddFilled keeps a disabled row, which loads back disabled after the enabled one.
        env.Variables.AddFilled(new KeyValueItem("old", "x", enabled: false));
        var globals = new EnvironmentModel { Name = "Globals", IsGlobals = true };
        globals.Variables.Set("g", "1");

        _store.SaveEnvironment(env);
        _store.SaveEnvironment(globals);
        var loaded = Assert.Single(_store.LoadEnvironments(_errors));
        // Globals are kept apart: LoadEnvironments returns only Local, and LoadGlobals returns the
        // globals with IsGlobals set.
        var loadedGlobals = _store.LoadGlobals(_errors);

        Assert.Empty(_errors);
        Assert.Equal((env.Id, "Local", false), (loaded.Id, loaded.Name, loaded.IsGlobals));
        Assert.Equal([("host", "127.0.0.1", true), ("old", "x", false)], loaded.Variables.Filled.Select(v => (v.Key, v.Value, v.Enabled)));
        Assert.True(loadedGlobals.IsGlobals);
        Assert.Equal([("g", "1")], loadedGlobals.Variables.Active.Select(v => (v.Key, v.Value)));
    }

    [Fact]
    public void Settings_and_history_are_saved_and_loaded_back()
    {
        var settings = new AppSettings { WorkspaceFolder = _dir.Path, TimeoutSeconds = 30, VerifySsl = false, ActiveEnvironmentId = "env-1" };
        var sent = new HistoryEntry
        {
            Request = new RequestData { Method = "PUT", Url = "http://127.0.0.1/a", Auth = new AuthSettings { Type = AuthSettings.Bearer, Token = "t" } },
            StatusCode = 204,
            DurationMs = 12,
        };
        var failed = new HistoryEntry { Request = new RequestData { Url = "http://127.0.0.1:1/" }, Error = "Connection refused" };

        // These are static: settings and history live in the app data folder, not in the
        // workspace.
        WorkspaceStore.SaveSettings(settings);
        WorkspaceStore.SaveHistory([sent, failed]);
        var s = WorkspaceStore.LoadSettings();
        var h = WorkspaceStore.LoadHistory();

        Assert.Equal((_dir.Path, 30, false, "env-1"), (s.WorkspaceFolder, s.TimeoutSeconds, s.VerifySsl, s.ActiveEnvironmentId));
        Assert.Equal(2, h.Count);
        Assert.Equal(("PUT", "http://127.0.0.1/a", "t", 204, 12L), (h[0].Request.Method, h[0].Request.Url, h[0].Request.Auth.Token, h[0].StatusCode, h[0].DurationMs));
        // A failed send has no status code, only the error text.
        Assert.Equal(((int?)null, "Connection refused"), (h[1].StatusCode, h[1].Error));
    }

    [Fact]
    public void A_damaged_settings_file_gives_the_defaults()
    {
        File.WriteAllText(Path.Combine(WorkspaceStore.AppDataDir, "settings.json"), "{ not json");

        // An unreadable settings file gives the defaults instead of an exception; MaxHistory
        // stands in for the whole default object.
        Assert.Equal(new AppSettings().MaxHistory, WorkspaceStore.LoadSettings().MaxHistory);
    }
}
