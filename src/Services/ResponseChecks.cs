using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Courier.Models;

namespace Courier.Services;

/// <summary>
/// The result of checking one test rule (<see cref="TestRule"/>) against a response:
/// its name, whether it passed, and a message.
/// </summary>
public sealed record TestOutcome(string Name, bool Passed, string Message);

/// <summary>
/// The result of one extract rule (<see cref="ExtractRule"/>): the rule, the value it
/// pulled out of the response, and an error where it found nothing.
/// </summary>
public sealed record ExtractOutcome(ExtractRule Rule, string Value, string Error);

/// <summary>
/// Runs the Tests and Extract rules against a response, with the same meaning
/// <see cref="PostmanScripts.GenerateJs"/> writes for them, so a rule passes here exactly
/// when it would in Postman. A rule that can't be evaluated fails alone, never the whole run.
/// </summary>
public static class ResponseChecks
{
    /// <summary>The readable name of a check, e.g. "Status code equals 200"; also the pm.test name.</summary>
    public static string Describe(TestRule rule)
    {
        var source = TestRule.Sources.FirstOrDefault(o => o.Value == rule.Source)?.Label ?? rule.Source;
        var op = TestRule.Operators.FirstOrDefault(o => o.Value == rule.Operator)?.Label ?? rule.Operator;
        var parts = new List<string> { source };
        if (rule.NeedsProperty && rule.Property.Length > 0) parts.Add(rule.Property);
        parts.Add(op);
        if (rule.NeedsExpected) parts.Add(rule.Expected);
        return string.Join(" ", parts);
    }

    public static List<TestOutcome> RunTests(IEnumerable<TestRule> rules, ResponseResult response, VariableResolver vars)
    {
        var json = ParsedBody(response);
        var outcomes = new List<TestOutcome>();
        // An unknown operator is skipped, as GenerateJs writes no check for it.
        foreach (var rule in rules.Where(r => r.Enabled && TestRule.Operators.Any(o => o.Value == r.Operator)))
        {
            var (passed, message) = Check(rule, response, json, vars);
            outcomes.Add(new TestOutcome(Describe(rule), passed, message));
        }
        return outcomes;
    }

    public static List<ExtractOutcome> RunExtracts(IEnumerable<ExtractRule> rules, ResponseResult response)
    {
        var json = ParsedBody(response);
        var outcomes = new List<ExtractOutcome>();
        foreach (var rule in rules.Where(r => r.Enabled && r.Variable.Trim().Length > 0))
        {
            try
            {
                var value = Read(rule.Source, rule.Expression, response, json);
                outcomes.Add(value is null
                    ? new ExtractOutcome(rule, "", $"Nothing was found for \"{rule.Expression}\".")
                    : new ExtractOutcome(rule, value, null!));
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException)
            {
                outcomes.Add(new ExtractOutcome(rule, "", ex.Message));
            }
        }
        return outcomes;
    }

    /// <summary>The body is parsed once for all rules, and only if a rule asks for JSON.</summary>
    private static Lazy<JsonNode?> ParsedBody(ResponseResult response) => new(() =>
    {
        try { return JsonNode.Parse(response.BodyText); }
        catch (JsonException) { throw new FormatException("The response body isn't JSON."); }
    });

    /// <summary>
    /// The value a source reads as text, or null when it found nothing. A body that isn't JSON, a
    /// bad path or a bad regex throws FormatException or ArgumentException with a readable message.
    /// </summary>
    private static string? Read(string source, string property, ResponseResult r, Lazy<JsonNode?> json)
    {
        switch (source)
        {
            case TestRule.Status: return r.StatusCode.ToString(CultureInfo.InvariantCulture);
            case TestRule.Time: return r.ElapsedMs.ToString(CultureInfo.InvariantCulture);
            case TestRule.Header:
                return r.Headers.FirstOrDefault(h => h.Key.Equals(property.Trim(), StringComparison.OrdinalIgnoreCase)).Value;
            case TestRule.Json:
                return JsonPath.TryGet(json.Value, property, out var node) ? JsonPath.Render(node) : null;
            case "regex":
                var m = Regex.Match(r.BodyText, property);
                return !m.Success ? null : m.Groups.Count > 1 && m.Groups[1].Success ? m.Groups[1].Value : m.Value;
            default:
                return r.BodyText;
        }
    }

    private static (bool Passed, string Message) Check(TestRule rule, ResponseResult r, Lazy<JsonNode?> json, VariableResolver vars)
    {
        string? actual;
        try { actual = Read(rule.Source, rule.Property, r, json); }
        catch (Exception ex) when (ex is FormatException or ArgumentException) { return (false, ex.Message); }

        var expected = vars.Resolve(rule.Expected);
        var found = actual is null ? "nothing was found" : $"got \"{actual}\"";
        // A value that was not found passes only the checks that ask for something to be absent
        // or different, as chai treats undefined in the generated script.
        if (actual is null && rule.Operator is not ("notExists" or "notEquals"))
            return (false, $"Expected a value, but {found}.");

        switch (rule.Operator)
        {
            case "equals": return Result(actual == expected, $"Expected \"{expected}\", {found}.");
            case "notEquals": return Result(actual != expected, $"Expected anything but \"{expected}\", {found}.");
            case "contains": return Result(actual!.Contains(expected, StringComparison.Ordinal), $"Expected it to contain \"{expected}\", {found}.");
            case "notContains": return Result(!actual!.Contains(expected, StringComparison.Ordinal), $"Expected it not to contain \"{expected}\", {found}.");
            case "exists": return (true, $"Found \"{actual}\".");
            case "notExists": return Result(actual is null, $"Expected nothing, {found}.");
            case "lessThan" or "greaterThan":
                if (!double.TryParse(actual, NumberStyles.Float, CultureInfo.InvariantCulture, out var a))
                    return (false, $"\"{actual}\" is not a number.");
                if (!double.TryParse(expected, NumberStyles.Float, CultureInfo.InvariantCulture, out var e))
                    return (false, $"The expected value \"{expected}\" is not a number.");
                return rule.Operator == "lessThan"
                    ? Result(a < e, $"Expected less than {expected}, {found}.")
                    : Result(a > e, $"Expected more than {expected}, {found}.");
            default: // "matches"; RunTests skips operators it doesn't know
                try { return Result(Regex.IsMatch(actual!, expected), $"Expected a match for /{expected}/, {found}."); }
                catch (ArgumentException ex) { return (false, ex.Message); }
        }

        (bool, string) Result(bool passed, string failure) =>
            passed ? (true, actual is null ? "Nothing was found." : $"Got \"{actual}\".") : (false, failure);
    }
}
