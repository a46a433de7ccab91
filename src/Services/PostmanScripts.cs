using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Courier.Models;

namespace Courier.Services;

/// <summary>
/// The Tests and Extract rules, carried through Postman's `test` event -- Postman's
/// own `pm.*` API, so a collection's tests keep working in Postman and the rules travel
/// with the collection.
///
/// The rules are written into the test script, set apart between two marker lines.
/// On the way in what sits between the markers is the rules' serialised form, and what
/// sits outside is read as what it is -- a script the user wrote by hand.
///
/// The same rules are also generated as `pm.test(...)` checks after them, so the request
/// keeps passing or failing inside Postman. The block comes and goes as a whole rather
/// than being edited line by line.
/// </summary>
public static class PostmanScripts
{
    private const string BeginMarker = "// ---- SytaZo: generated from the Tests tab (edit it there) ----";
    private const string EndMarker = "// ---- end SytaZo ----";
    private const string DataPrefix = "// sytazo ";

    /// <summary>
    /// The camelCase names are the form stored on the data line, so changing this policy makes
    /// rules saved earlier read back empty.
    /// </summary>
    private static readonly JsonSerializerOptions DataJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>The lines of a stored event script -- none where the event carries
    /// no script.</summary>
    private static List<string> ExecLines(JsonObject evt) => evt["script"]?["exec"] switch
    {
        JsonArray exec => exec.Select(l => l?.GetValue<string>() ?? "").ToList(),
        JsonValue one when one.TryGetValue<string>(out var text) => text.Split('\n').ToList(),
        _ => [],
    };

    private static JsonObject? FindEvent(JsonNode? events, string listen) =>
        events is JsonArray list
            ? list.OfType<JsonObject>().FirstOrDefault(e => (e["listen"] as JsonValue)?.ToString() == listen)
            : null;

    /// <summary>The rules out of a stored item's `event` array -- and whether the item has
    /// anything of its own: a prerequest script, or a test script the user wrote rather
    /// than one of these. None means saving the rules there loses nothing.</summary>
    public static (List<TestRule> Tests, List<ExtractRule> Extract, bool HasScripts) Read(JsonNode? events)
    {
        var tests = new List<TestRule>();
        var extract = new List<ExtractRule>();
        var hasScripts = false;

        var prerequest = FindEvent(events, "prerequest");
        if (prerequest is not null && ExecLines(prerequest).Any(l => !string.IsNullOrWhiteSpace(l)))
            hasScripts = true;

        if (FindEvent(events, "test") is { } test)
        {
            var (stored, hand) = Split(ExecLines(test));
            if (hand.Any(l => !string.IsNullOrWhiteSpace(l))) hasScripts = true;

            // The rules' serialised form sits on one line between the markers.
            var marked = stored.FirstOrDefault(l => l.StartsWith(DataPrefix, StringComparison.Ordinal));
            if (marked is { })
            {
                try
                {
                    // A line that reads as the JSON literal null deserializes to null and leaves
                    // both lists empty. Malformed JSON is caught below with the same result.
                    var data = JsonSerializer.Deserialize<StoredRules>(marked[DataPrefix.Length..], DataJson);
                    if (data is { })
                    {
                        tests = data.Tests;
                        extract = data.Extract;
                    }
                }
                catch (JsonException) { /* unreadable -- nothing for it */ }
            }
        }

        return (tests, extract, hasScripts);
    }

    /// <summary>A test script's lines, set apart as the rules' own and the user's.</summary>
    private static (List<string> Stored, List<string> Hand) Split(List<string> lines)
    {
        var stored = new List<string>();
        var hand = new List<string>();
        var own = false;

        foreach (var line in lines)
        {
            // Markers match only as whole, exact lines. A marker line the user edited by hand
            // stops being recognised, and the lines around it are then read as the user's own
            // script.
            if (line == BeginMarker) { own = true; continue; }
            if (line == EndMarker) { own = false; continue; }
            (own ? stored : hand).Add(line);
        }

        return (stored, hand);
    }

    private sealed class StoredRules
    {
        public List<TestRule> Tests { get; set; } = [];
        public List<ExtractRule> Extract { get; set; } = [];
    }

    /// <summary>Write the rules into an item's test event: replaces the block a previous
    /// save wrote, leaving any script the user wrote in the tab as it was, and writing
    /// nothing at all once there are no rules and no script of their own -- so an item
    /// that declared no test event still has none.</summary>
    public static void Write(JsonObject item, List<TestRule> tests, List<ExtractRule> extracts)
    {
        var keptTests = tests.Where(t => !t.IsEmpty).ToList();
        var keptExtracts = extracts.Where(e => !e.IsEmpty).ToList();

        var events = item["event"] as JsonArray;
        var test = FindEvent(events, "test");

        // An existing test event's own script, its rules block taken out -- so what the
        // tab holds by hand is never doubled, nor lost.
        var hand = test is null ? new List<string>() : Split(ExecLines(test)).Hand;
        while (hand.Count > 0 && string.IsNullOrWhiteSpace(hand[^1])) hand.RemoveAt(hand.Count - 1);

        var lines = new List<string>(hand);
        if (keptTests.Count > 0 || keptExtracts.Count > 0)
        {
            if (lines.Count > 0) lines.Add("");
            lines.Add(BeginMarker);
            // Only non-empty rules are stored and generated. Empty rows in the tab never reach the
            // collection, so they do not survive a save and read back.
            lines.Add(DataPrefix + JsonSerializer.Serialize(new StoredRules { Tests = keptTests, Extract = keptExtracts }, DataJson));
            lines.AddRange(GenerateJs(keptTests, keptExtracts));
            lines.Add(EndMarker);
        }

        // Nothing of its own left: the event goes, or stays away.
        if (lines.All(string.IsNullOrWhiteSpace))
        {
            // `test` was found in `events`, so `events` is non-null here. The array is dropped
            // only once it is empty, so other events such as a prerequest script are kept.
            if (test is not null) events!.Remove(test);
            if (events is { Count: 0 }) item.Remove("event");
            return;
        }

        if (events is null)
        {
            events = new JsonArray();
            item["event"] = events;
        }

        if (test is null)
        {
            test = new JsonObject { ["listen"] = "test" };
            events.Add(test);
        }

        // The whole script object is replaced, so any other keys the stored script carried are not
        // kept. `exec` is always written as an array of lines, even when it was read as one
        // string.
        test["script"] = new JsonObject
        {
            ["type"] = "text/javascript",
            ["exec"] = new JsonArray(lines.Select(l => (JsonNode?)JsonValue.Create(l)).ToArray()),
        };
    }

    /// <summary>The rules as plain Postman scripts -- one `pm.test` a request can pass or
    /// be failed by inside Postman itself, and one `pm.environment.set` (or collection /
    /// global, by scope) so an extraction feeds the next request too. An unknown operator
    /// writes no check, and an unknown source reads the response's text.</summary>
    public static List<string> GenerateJs(List<TestRule> tests, List<ExtractRule> extracts)
    {
        var lines = new List<string>
        {
            // Walks a parsed path through the JSON body, giving `undefined` once a step
            // finds nothing.
            "function welbevioJson(path) { var v = pm.response.json(); for (var i = 0; i < path.length; i++) { if (v === undefined || v === null) return undefined; v = (path[i] === \"length\" && (Array.isArray(v) || typeof v === \"string\")) ? v.length : v[path[i]]; } return v; }",

            // Compares values as text: objects and arrays as their JSON, everything else
            // as its string form.
            "function welbevioStr(v) { return v === undefined ? undefined : (v !== null && typeof v === \"object\") ? JSON.stringify(v) : String(v); }",
        };

        // One rendering of the actual value, for the checks and the extractions both.
        string Actual(string source, string property)
        {
            if (source == "status") return "pm.response.code";
            if (source == "time") return "pm.response.responseTime";
            if (source == "header") return "pm.response.headers.get(" + Js(property) + ")";
            if (source == "json")
            {
                List<string> segs;
                // A path JsonPath cannot parse is kept as one segment, so the generated script
                // looks up a top-level property by that literal text instead of failing the
                // export.
                try { segs = JsonPath.Parse(property); }
                catch (FormatException) { segs = [property]; }
                // The segments are written as a JSON array literal, which is also valid
                // JavaScript. For example, segments ["items","0","id"] become
                // welbevioJson(["items","0","id"]).
                return "welbevioJson(" + JsonSerializer.Serialize(segs, DataJson) + ")";
            }
            if (source == "regex")
                return "(function () { var m = pm.response.text().match(new RegExp("
                    + Js(property) + ")); return m ? (m[1] !== undefined ? m[1] : m[0]) : undefined; })()";
            return "pm.response.text()";
        }

        foreach (var t in tests.Where(t => t.Enabled))
        {
            var actual = Actual(t.Source, t.Property);
            // The expected value goes through replaceIn so that {{variables}} in it resolve at run
            // time inside Postman.
            var expected = "pm.variables.replaceIn(" + Js(t.Expected) + ")";
            var body = t.Operator switch
            {
                "equals" => $"pm.expect(welbevioStr({actual})).to.eql({expected});",
                "notEquals" => $"pm.expect(welbevioStr({actual})).to.not.eql({expected});",
                "contains" => $"pm.expect(welbevioStr({actual})).to.include({expected});",
                "notContains" => $"pm.expect(welbevioStr({actual})).to.not.include({expected});",
                "exists" => "pm.expect(" + actual + ").to.not.be.undefined;",
                "notExists" => "pm.expect(" + actual + ").to.be.undefined;",
                "lessThan" => $"pm.expect(Number({actual})).to.be.below(Number({expected}));",
                "greaterThan" => $"pm.expect(Number({actual})).to.be.above(Number({expected}));",
                "matches" => $"pm.expect(welbevioStr({actual})).to.match(new RegExp({expected}));",
                _ => "",
            };
            if (body.Length > 0)
                lines.Add($"pm.test({Js(ResponseChecks.Describe(t))}, function () {{ {body} }});");
        }

        // An extraction that found nothing leaves the variable as it was.
        foreach (var e in extracts.Where(x => x.Enabled && x.Variable.Trim().Length > 0))
        {
            var scope = e.Scope switch { "collection" => "pm.collectionVariables", "globals" => "pm.globals", _ => "pm.environment" };
            var rendered = Actual(e.Source, e.Expression);
            // The value is stored as text, so objects and arrays are stored as their JSON.
            lines.Add($"(function () {{ var v = welbevioStr({rendered}); if (v !== undefined) {scope}.set({Js(e.Variable.Trim())}, v); }})();");
        }

        return lines;
    }

    /// <summary>
    /// JSON string encoding gives a quoted, escaped JavaScript string literal. The relaxed encoder
    /// leaves characters such as &lt; and &amp; unescaped, which is fine inside a script but not in
    /// HTML.
    /// </summary>
    private static string Js(string s) => JsonSerializer.Serialize(s, DataJson);
}
