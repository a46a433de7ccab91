/*
 * Drives ResponseChecks against a canned response. RunTests reads a value from each rule's source
 * (a JSON path, a header, the status or the raw body), resolves variables in Expected and applies
 * the operator; RunExtracts reads values for ExtractRules. Each rule that produces an outcome gets
 * its own pass flag or error, so one bad rule never stops the others.
 */
using System.Text;
using Courier.Models;
using Courier.Services;
using Xunit;
using static Courier.Tests.TestSetup;

namespace Courier.Tests;

public class RuleTests
{
    /// <summary>
    /// A nested object, a numeric array and a string value, enough for paths, indexes and regex
    /// extracts.
    /// </summary>
    private static readonly ResponseResult Json =
        Response("""{"user":{"name":"Ann","id":7},"items":[1,2,3],"ref":"R-9"}""");

    private static readonly VariableResolver Who = Vars(("who", "Ann"));

    /// <summary>
    /// Status 201 and two headers give the status and header sources something to read; the body is
    /// kept as UTF-8 bytes, as a received reply would be.
    /// </summary>
    private static ResponseResult Response(string body) => new()
    {
        StatusCode = 201,
        Body = Encoding.UTF8.GetBytes(body),
        Headers = [new("X-Trace", "t-1"), new("Content-Type", "application/json")],
    };

    private static TestRule Rule(string source, string property, string op, string expected = "") =>
        new() { Source = source, Property = property, Operator = op, Expected = expected };

    /// <summary>
    /// Cases: {{who}} resolved in Expected, a header name matched regardless of case, status
    /// compared as text, contains on the raw body, items[-1] counting from the end (3 &gt; 2.5), a
    /// numeric lessThan (7 is not below 5), and a regex run over an object read as compact JSON
    /// text.
    /// </summary>
    [Theory]
    [InlineData("json", "user.name", "equals", "{{who}}", true)]
    [InlineData("json", "user.name", "equals", "Bob", false)]
    [InlineData("header", "x-TRACE", "equals", "t-1", true)]
    [InlineData("status", "", "equals", "201", true)]
    [InlineData("body", "", "contains", "\"id\":7", true)]
    [InlineData("json", "items[-1]", "greaterThan", "2.5", true)]
    [InlineData("json", "user.id", "lessThan", "5", false)]
    [InlineData("json", "user", "matches", "^\\{.*Ann", true)]
    public void A_rule_compares_the_value_its_source_reads(string source, string property, string op, string expected, bool passes)
    {
        var outcome = Assert.Single(ResponseChecks.RunTests([Rule(source, property, op, expected)], Json, Who));
        // The outcome message is shown when the pass flag is wrong.
        Assert.True(passes == outcome.Passed, outcome.Message);
    }

    /// <summary>
    /// user.email is absent: presence and comparison checks fail, while notExists and notEquals
    /// pass.
    /// </summary>
    [Theory]
    [InlineData("exists", false)]
    [InlineData("equals", false)]
    [InlineData("contains", false)]
    [InlineData("notExists", true)]
    [InlineData("notEquals", true)]
    public void A_missing_value_passes_only_the_checks_for_absence(string op, bool passes)
    {
        var outcome = Assert.Single(ResponseChecks.RunTests([Rule("json", "user.email", op, "x")], Json, Who));
        Assert.Equal(passes, outcome.Passed);
    }

    [Fact]
    public void A_rule_that_cannot_be_evaluated_fails_alone()
    {
        // Five rules but three outcomes: the disabled rule and the one with an unknown operator
        // produce none, and the non-numeric comparison and the broken pattern fail alone without
        // stopping the status check.
        var rules = new[]
        {
            Rule("json", "user.name", "lessThan", "5"),
            Rule("body", "", "matches", "(["),
            Rule("status", "", "equals", "201"),
            new TestRule { Enabled = false, Source = "status", Expected = "500" },
            Rule("status", "", "isTeapot", "x"),
        };

        var outcomes = ResponseChecks.RunTests(rules, Json, Who);

        Assert.Equal([false, false, true], outcomes.Select(o => o.Passed));
        // The message quotes the JSON value that couldn't be read as a number.
        Assert.Equal("\"Ann\" is not a number.", outcomes[0].Message);
    }

    [Fact]
    public void A_body_that_is_not_json_fails_only_the_json_rules()
    {
        // When the body can't be parsed, even notExists fails because absence can't be judged; the
        // body rule still reads the raw text.
        var rules = new[] { Rule("json", "id", "exists"), Rule("json", "id", "notExists"), Rule("body", "", "contains", "id=42") };

        var outcomes = ResponseChecks.RunTests(rules, Response("<p>id=42</p>"), Who);

        Assert.Equal([false, false, true], outcomes.Select(o => o.Passed));
        Assert.Contains("isn't JSON", outcomes[0].Message);
    }

    [Fact]
    public void Extracts_read_their_source_and_report_what_they_could_not()
    {
        ExtractRule Extract(string source, string expression) => new() { Source = source, Expression = expression, Variable = "v" };
        var rules = new[]
        {
            Extract("json", "user"),
            Extract("json", "user.name"),
            Extract("header", "x-trace"),
            Extract("regex", "\"ref\":\"R-(\\d+)\""),
            Extract("json", "user.email"),
            Extract("regex", "("),
            new ExtractRule { Source = "json", Expression = "ref", Variable = " " },
            new ExtractRule { Enabled = false, Source = "json", Expression = "ref", Variable = "off" },
        };

        // Eight rules but six outcomes: the disabled rule and the one with a blank variable name
        // produce none. An object comes back as compact JSON, a string without quotes, a regex as
        // its first group ("9"), and a missing path or invalid pattern as an empty value with an
        // error.
        var outcomes = ResponseChecks.RunExtracts(rules, Json);

        Assert.Equal(["""{"name":"Ann","id":7}""", "Ann", "t-1", "9", "", ""], outcomes.Select(o => o.Value));
        Assert.Equal([false, false, false, false, true, true], outcomes.Select(o => o.Error != null));
    }
}
