using System.Globalization;
using System.Text.Json.Nodes;

namespace Courier.Services;

/// <summary>
/// A small JSONPath subset — dot keys, quoted keys and array indices:
///   user.name   users[0].email   paging.total   data.items[2]   $.meta.next
/// That covers pulling a token or an id out of a response. Filters, wildcards
/// and recursive descent are deliberately left out.
/// </summary>
public static class JsonPath
{
    /// <summary>
    /// For example, "$.users[0]['a.b']" gives users, 0, a.b. The leading $ is dropped and empty dot
    /// runs are skipped, so "a..b" gives a, b. Indices stay as text until TryGet.
    /// </summary>
    public static List<string> Parse(string path)
    {
        var segments = new List<string>();
        var p = path.Trim();
        if (p.StartsWith('$')) p = p[1..];

        var i = 0;
        while (i < p.Length)
        {
            var c = p[i];
            if (c == '.')
            {
                i++;
                continue;
            }
            if (c == '[')
            {
                var close = FindClose(p, i);
                var inner = p[(i + 1)..close].Trim();
                // Quotes are stripped only when both ends match, so ['x"] stays as written.
                if (inner.Length >= 2 && (inner[0] == '"' || inner[0] == '\'') && inner[^1] == inner[0])
                    inner = inner[1..^1];
                segments.Add(inner);
                i = close + 1;
                continue;
            }
            // A bare key runs until the next . or [
            var start = i;
            while (i < p.Length && p[i] != '.' && p[i] != '[') i++;
            segments.Add(p[start..i].Trim());
        }
        return segments;
    }

    // Bracket content may be a quoted key ("a.b"), and those dots and brackets are
    // part of the key, not separators. Step over the quoted run so that e.g.
    // ["certificates"]["a.b"] isn't chopped into the wrong pieces.
    private static int FindClose(string p, int open)
    {
        char quote = '\0';
        for (var i = open + 1; i < p.Length; i++)
        {
            var c = p[i];
            if (quote != '\0')
            {
                if (c == quote) quote = '\0';
            }
            else if (c is '"' or '\'')
            {
                quote = c;
            }
            else if (c == ']')
            {
                return i;
            }
        }
        // An unterminated quote also ends up here, because its ']' is treated as part of the key.
        throw new FormatException("Missing ']' in path \"" + p + "\".");
    }

    /// <summary>
    /// An empty path returns the root and true. On an array, "length" gives its count, and on a
    /// string it gives the character count. A real object key named "length" is used as a key.
    /// </summary>
    public static bool TryGet(JsonNode? root, string path, out JsonNode? value)
    {
        value = root;
        foreach (var seg in Parse(path))
        {
            switch (value)
            {
                // A key holding JSON null sets value to null. As the last segment this still
                // returns true, but any further segment fails.
                case JsonObject obj when obj.TryGetPropertyValue(seg, out var child):
                    value = child;
                    break;
                case JsonArray arr when seg == "length":
                    value = JsonValue.Create(arr.Count);
                    break;
                case JsonArray arr when int.TryParse(seg, NumberStyles.Integer, CultureInfo.InvariantCulture, out var idx):
                    // Negative indices count from the end, so [-1] on three items picks index 2.
                    if (idx < 0) idx += arr.Count;
                    if (idx < 0 || idx >= arr.Count) { value = null; return false; }
                    value = arr[idx];
                    break;
                case JsonValue str when seg == "length" && str.TryGetValue<string>(out var text):
                    value = JsonValue.Create(text.Length);
                    break;
                default:
                    value = null;
                    return false;
            }
        }
        return true;
    }

    // JsonNode.ToString() returns JSON, which would leave quotes around a string
    // value — useless when the variable is meant for an Authorization header.
    public static string Render(JsonNode? node)
        => node switch
        {
            null => "null",
            JsonValue v when v.GetValueKind() == System.Text.Json.JsonValueKind.String => v.GetValue<string>(),
            _ => node.ToJsonString()
        };
}
