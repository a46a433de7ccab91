/*
 * Exercises CurlConverter in both directions: Parse turns curl command text into a RequestData,
 * and ToCurl renders a request, its auth and its variables back into a command that Parse accepts
 * again. The tests pin shell-style quoting and line continuations, the implied POST for -d, form
 * data, -G query folding, and a FormatException for anything that isn't a curl command.
 */
using System.Text.Json.Nodes;
using Courier.Models;
using Courier.Services;
using Xunit;
using static Courier.Tests.TestSetup;

namespace Courier.Tests;

public class CurlTests
{
    [Fact]
    public void Parse_reads_a_json_post_with_headers_and_basic_auth()
    {
        // The backslash-newline continuations and both quote styles must become one argument list;
        // the double-quoted header keeps its inner space, and -u splits only at the first colon,
        // so the password keeps its own colon.
        var d = CurlConverter.Parse("""
            curl 'http://127.0.0.1:8080/api/orders' \
              -H 'Content-Type: application/json' \
              -H "X-Trace: t 1" \
              -d '{"qty":2}' \
              -u ann:s3cr:et
            """);

        Assert.Equal("POST", d.Method);
        Assert.Equal("http://127.0.0.1:8080/api/orders", d.Url);
        Assert.Equal([("Content-Type", "application/json"), ("X-Trace", "t 1")], d.Headers.Select(h => (h.Key, h.Value)));
        Assert.Equal((BodyData.Raw, "json"), (d.Body.Mode, d.Body.Language));
        // The body is compared as parsed JSON, so the converter's spacing or key order doesn't
        // matter.
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""{"qty":2}"""), JsonNode.Parse(d.Body.RawText)));
        Assert.Equal((AuthSettings.Basic, "ann", "s3cr:et"), (d.Auth.Type, d.Auth.Username, d.Auth.Password));
    }

    [Fact]
    public void Parse_turns_form_data_into_urlencoded_rows()
    {
        var d = CurlConverter.Parse("curl http://127.0.0.1/login -d 'a=1&b=two+words%21'");

        Assert.Equal(("POST", BodyData.UrlEncodedMode), (d.Method, d.Body.Mode));
        Assert.Equal([("a", "1"), ("b", "two words!")], d.Body.UrlEncoded.Select(p => (p.Key, p.Value)));

        // With -G the data goes onto the query after the existing x=1 instead of into a body;
        // --data-urlencode escapes only what follows the first '=', and a leading '=' means the
        // rest is encoded with no name, which gives the bare d%2Fe.
        var get = CurlConverter.Parse("curl -G http://127.0.0.1/find?x=1 -d a=1 --data-urlencode 'q=a b&c' --data-urlencode =d/e");
        Assert.Equal(("GET", "http://127.0.0.1/find?x=1&a=1&q=a%20b%26c&d%2Fe"), (get.Method, get.Url));
    }

    [Theory]
    [InlineData("wget http://127.0.0.1/")]
    [InlineData("   ")]
    public void Parse_refuses_text_that_is_not_a_curl_command(string text) =>
        Assert.Throws<FormatException>(() => CurlConverter.Parse(text));

    [Fact]
    public void ToCurl_resolves_variables_and_parses_back_to_the_same_request()
    {
        var data = new RequestData
        {
            Method = "post",
            Url = "{{base}}/users",
            Headers = { new("X-Id", "{{id}}"), new("X-Off", "1", false) },
            Body = new BodyData { Mode = BodyData.Raw, Language = "json", RawText = """{"name":"{{name}}"}""" },
        };
        var auth = new AuthSettings { Type = AuthSettings.Bearer, Token = "{{token}}" };
        var vars = Vars(("base", "http://127.0.0.1:9000"), ("id", "7"), ("name", "O'Brien"), ("token", "t1"));

        var curl = CurlConverter.ToCurl(data, auth, vars);
        var back = CurlConverter.Parse(curl);

        // Placeholders are resolved before output, the disabled X-Off row is dropped, and bearer
        // auth and the JSON content type come back as ordinary headers; the quote in the resolved
        // name shows that single quotes survive the command's quoting.
        Assert.DoesNotContain("{{", curl);
        Assert.Equal(("POST", "http://127.0.0.1:9000/users"), (back.Method, back.Url));
        Assert.Equal([("X-Id", "7"), ("Authorization", "Bearer t1"), ("Content-Type", "application/json")],
            back.Headers.Select(h => (h.Key, h.Value)));
        Assert.Equal("O'Brien", JsonNode.Parse(back.Body.RawText)!["name"]!.GetValue<string>());
    }
}
