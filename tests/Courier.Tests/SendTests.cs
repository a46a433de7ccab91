/*
 * Sends a real request through HttpService to an in-process HttpListener that echoes what it
 * received, then checks the pieces around that send. HttpService.Build turns RequestData,
 * AuthSettings and a VariableResolver into an HttpRequestMessage and rejects URLs it can't send;
 * ResponseChecks runs the request's rules on the reply; VariableResolver looks names up across
 * layered lists; KeyValueList.Set updates the rows an editor shows. The end-to-end test pins the
 * variable precedence of environment over collection over globals.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Courier.Models;
using Courier.Services;
using Xunit;
using static Courier.Tests.TestSetup;

namespace Courier.Tests;

public class SendTests
{
    [Fact]
    public async Task A_request_is_sent_with_variables_and_auth_and_its_rules_run_on_the_reply()
    {
        // HttpListener needs a concrete port in its prefix, so a TcpListener on port 0 finds a
        // free one and releases it before HttpListener takes it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Started before the send so the one request is served; the task is awaited once the reply
        // is in.
        var served = Echo(listener);

        var env = new EnvironmentModel { Name = "Local" };
        env.Variables.Set("host", $"127.0.0.1:{port}");
        env.Variables.Set("token", "env-token");
        var collection = new CollectionModel { Name = "Shop" };
        collection.Variables.Set("token", "collection-token");
        collection.Variables.Set("userId", "7");
        var globals = new EnvironmentModel { Name = "Globals", IsGlobals = true };
        globals.Variables.Set("userId", "99");
        globals.Variables.Set("name", "Ann");
        // The order of the lists sets precedence: token comes from the environment (env-token over
        // collection-token), userId from the collection (7 over 99), and name only from globals.
        var vars = new VariableResolver(env.Variables.Active, collection.Variables.Active, globals.Variables.Active);

        var data = new RequestData
        {
            Method = "POST",
            Url = "http://{{host}}/users/{{userId}}?q=1",
            Body = new BodyData { Mode = BodyData.Raw, Language = "json", RawText = """{"name":"{{name}}"}""" },
            Tests =
            {
                new TestRule { Source = TestRule.Status, Operator = "equals", Expected = "200" },
                new TestRule { Source = TestRule.Json, Property = "auth", Operator = "equals", Expected = "Bearer env-token" },
                new TestRule { Source = TestRule.Json, Property = "path", Operator = "equals", Expected = "/users/7?q=1" },
                new TestRule { Source = TestRule.Json, Property = "body.name", Operator = "equals", Expected = "Ann" },
            },
            Extracts =
            {
                new ExtractRule { Source = "json", Expression = "items[0].id", Variable = "id" },
                new ExtractRule { Source = "header", Expression = "x-request-id", Variable = "rid" },
            },
        };
        // The token placeholder in the auth is resolved by the same resolver, so the server sees
        // Bearer env-token.
        var auth = new AuthSettings { Type = AuthSettings.Bearer, Token = "{{token}}" };

        using var http = new HttpService(new AppSettings());
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Build resolves and assembles the message, and SendAsync gives up if the 20-second token
        // fires first.
        var response = await http.SendAsync(HttpService.Build(data, auth, vars), cts.Token);
        // Awaiting the server task surfaces any exception it raised.
        await served;

        Assert.Equal("POST", JsonNode.Parse(response.BodyText)!["method"]!.GetValue<string>());
        Assert.All(ResponseChecks.RunTests(data.Tests, response, vars), o => Assert.True(o.Passed, $"{o.Name}: {o.Message}"));
        // items[0].id gives 42, and the lower-case header name finds X-Request-Id; both come back
        // with no error.
        Assert.Equal([("42", (string?)null), ("r-1", null)],
            ResponseChecks.RunExtracts(data.Extracts, response).Select(e => (e.Value, (string?)e.Error)));
    }

    /// <summary>
    /// Serves exactly one request and echoes its method, path with query, Authorization header and
    /// body parsed as JSON, plus a fixed items array and X-Request-Id header for the extract rules.
    /// </summary>
    private static async Task Echo(HttpListener listener)
    {
        var ctx = await listener.GetContextAsync();
        var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
        var echo = new JsonObject
        {
            ["method"] = ctx.Request.HttpMethod,
            ["path"] = ctx.Request.Url!.PathAndQuery,
            ["auth"] = ctx.Request.Headers["Authorization"],
            ["body"] = JsonNode.Parse(body),
            ["items"] = new JsonArray(new JsonObject { ["id"] = 42 }),
        };
        var bytes = Encoding.UTF8.GetBytes(echo.ToJsonString());
        ctx.Response.ContentType = "application/json";
        ctx.Response.Headers["X-Request-Id"] = "r-1";
        await ctx.Response.OutputStream.WriteAsync(bytes);
        // Closing the response completes the reply the client is waiting for.
        ctx.Response.Close();
    }

    /// <summary>
    /// An unresolved placeholder is named in the error, a URL that resolves to blank or whitespace
    /// asks for one, and a non-http scheme is refused.
    /// </summary>
    [Theory]
    [InlineData("http://127.0.0.1/{{missing}}", "{{missing}}")]
    [InlineData(" {{blank}} ", "Enter a URL first")]
    [InlineData("ftp://127.0.0.1/", "is not a valid http(s) URL")]
    public void Build_refuses_a_url_it_cannot_send(string url, string message)
    {
        // Build checks the URL before anything is sent and throws ArgumentException.
        var ex = Assert.Throws<ArgumentException>(() =>
            HttpService.Build(new RequestData { Url = url }, new AuthSettings(), Vars(("blank", ""))));
        Assert.Contains(message, ex.Message);
    }

    /// <summary>
    /// An Authorization header row, matched regardless of case, takes precedence over the auth
    /// settings, and None adds no header.
    /// </summary>
    [Theory]
    [InlineData(AuthSettings.Basic, null, "Basic dXNlcjpwYXNz")]
    [InlineData(AuthSettings.Bearer, "Token from-row", "Token from-row")]
    [InlineData(AuthSettings.None, null, null)]
    public void Build_sets_authorization_from_the_auth_unless_a_header_row_does(string type, string? row, string? expected)
    {
        var auth = new AuthSettings { Type = type, Username = "{{user}}", Password = "pass", Token = "t" };
        var data = new RequestData { Url = "http://127.0.0.1/" };
        if (row != null) data.Headers.Add(new("authorization", row));

        var msg = HttpService.Build(data, auth, Vars(("user", "user")));

        Assert.Equal(expected, msg.Headers.TryGetValues("Authorization", out var v) ? v.Single() : null);
    }

    [Fact]
    public void Build_puts_a_query_api_key_on_the_url_escaped_and_defaults_to_http()
    {
        var auth = new AuthSettings { Type = AuthSettings.ApiKey, ApiKeyLocation = "query", ApiKeyName = "api key", ApiKeyValue = "{{k}}" };

        var msg = HttpService.Build(new RequestData { Url = "127.0.0.1/a?x=1" }, auth, Vars(("k", "s&t")));

        Assert.Equal("http://127.0.0.1/a?x=1&api%20key=s%26t", msg.RequestUri!.AbsoluteUri);
    }

    [Fact]
    public void Build_applies_enabled_header_rows_over_the_body_defaults()
    {
        // The explicit Content-Type replaces the JSON default, the header name and value are both
        // resolved (X-{{n}} becomes X-Id), the disabled row is left out, and the Content-Length
        // row gives way to the real length of "{}", 2 bytes; lower-case "put" still maps to
        // HttpMethod.Put.
        var data = new RequestData
        {
            Method = "put",
            Url = "http://127.0.0.1/",
            Body = new BodyData { Mode = BodyData.Raw, Language = "json", RawText = "{}" },
            Headers = { new("Content-Type", "application/vnd.api+json"), new("X-{{n}}", "{{v}}"), new("X-Off", "1", false), new("Content-Length", "99") },
        };

        var msg = HttpService.Build(data, new AuthSettings(), Vars(("n", "Id"), ("v", "7")));

        Assert.Equal(HttpMethod.Put, msg.Method);
        Assert.Equal("application/vnd.api+json", msg.Content!.Headers.ContentType!.MediaType);
        Assert.Equal(2, msg.Content.Headers.ContentLength);
        Assert.Equal("7", msg.Headers.GetValues("X-Id").Single());
        Assert.False(msg.Headers.Contains("X-Off"));
    }

    [Fact]
    public void Resolver_skips_disabled_rows_and_leaves_an_undefined_placeholder_as_written()
    {
        // The disabled environment row is skipped, so a falls through to the collection, and b is
        // found in the collection before globals; spaces inside the braces are trimmed for lookup,
        // but an unknown placeholder is kept exactly as written.
        var env = new KeyValueList([new("a", "env", enabled: false)]);
        var vars = new VariableResolver(env.Active, Rows(("a", "col"), ("b", "col")), Rows(("b", "glob")));

        Assert.Equal("col-col-{{ nope }}", vars.Resolve("{{a}}-{{ b }}-{{ nope }}"));
        // Names are trimmed and each distinct name is reported once.
        Assert.Equal(["nope"], VariableResolver.FindPlaceholders("{{ nope }}/{{nope}}"));
    }

    /// <summary>Set is how an extracted value lands in a variable list the editor shows.</summary>
    [Fact]
    public void Set_reuses_a_disabled_row_and_keeps_the_blank_row_last()
    {
        // Setting an existing key re-enables and updates that row rather than adding a duplicate,
        // and a new key goes in before the trailing blank row.
        var list = new KeyValueList([new("token", "old", enabled: false)]);

        list.Set("token", "new");
        list.Set("id", "42");
        // Typing into the blank row fills it, and the list adds a fresh blank row after it, as
        // IsEmpty on the last row shows.
        list[^1].Key = "typed";

        Assert.Equal([("token", "new", true), ("id", "42", true), ("typed", "", true)],
            list.Filled.Select(i => (i.Key, i.Value, i.Enabled)));
        Assert.True(list[^1].IsEmpty);
    }
}
