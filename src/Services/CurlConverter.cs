using System.Text;
using Courier.Models;

namespace Courier.Services;

/// <summary>
/// Converts a <c>curl</c> command into a <see cref="RequestData"/> — paste a command
/// from documentation or another tool to get a runnable request. Understands the common
/// flags (-X, -H, -d, -F, -u, -b, -A, -e) and ignores the rest.
/// </summary>
public static class CurlConverter
{
    /// <summary>Options that take a value Courier doesn't need, so the value is skipped too.</summary>
    private static readonly HashSet<string> IgnoredWithValue = new(StringComparer.Ordinal)
    {
        "-o", "--output", "-m", "--max-time", "--connect-timeout", "-x", "--proxy", "--retry",
        "-w", "--write-out", "-c", "--cookie-jar", "--cacert", "--cert", "--key", "-E", "-T",
        "--upload-file", "--resolve", "--interface", "-r", "--range", "-z", "--time-cond",
    };

    public static RequestData Parse(string text)
    {
        var tokens = Tokenize(Normalise(text));
        if (tokens.Count == 0 || !tokens[0].Equals("curl", StringComparison.OrdinalIgnoreCase)
                              && !tokens[0].Equals("curl.exe", StringComparison.OrdinalIgnoreCase))
            throw new FormatException("The text must start with \"curl\".");

        var data = new RequestData { Auth = new AuthSettings { Type = "noauth" } };
        string? method = null, url = null;
        var dataParts = new List<string>();
        var urlParts = new List<string>();
        var formParts = new List<string>();
        var getStyle = false;

        var i = 1;

        // Next token, consuming it — the value of a flag that takes one.
        string Next() => i + 1 < tokens.Count ? tokens[++i] : "";

        for (; i < tokens.Count; i++)
        {
            var t = tokens[i];
            // cURL lets a flag's value be attached to it (`-XPOST`, `-u'a:b'`) — split that back out.
            if (t.Length > 2 && t[0] == '-' && t[1] != '-' && "XHdubAeF".Contains(t[1]))
            {
                tokens.Insert(i + 1, t[2..]);
                t = t[..2];
            }

            switch (t)
            {
                case "-X" or "--request":
                    method = Next().ToUpperInvariant();
                    break;

                case "-H" or "--header":
                    var header = Next();
                    var colon = header.IndexOf(':');
                    // A header with no colon, or one starting with it, is dropped.
                    if (colon > 0)
                        data.Headers.Add(new(header[..colon].Trim(), header[(colon + 1)..].Trim()));
                    break;

                case "-d" or "--data" or "--data-raw" or "--data-binary" or "--data-ascii":
                    dataParts.Add(Next());
                    break;

                case "--data-urlencode":
                    urlParts.Add(Next());
                    break;

                case "-F" or "--form" or "--form-string":
                    formParts.Add(Next());
                    break;

                case "-u" or "--user":
                    var credentials = Next();
                    // With no colon the whole value is the username and the password is empty.
                    var sep = credentials.IndexOf(':');
                    data.Auth = new AuthSettings
                    {
                        Type = "basic",
                        Username = sep >= 0 ? credentials[..sep] : credentials,
                        Password = sep >= 0 ? credentials[(sep + 1)..] : "",
                    };
                    break;

                case "-b" or "--cookie":
                    data.Headers.Add(new("Cookie", Next()));
                    break;

                case "-A" or "--user-agent":
                    data.Headers.Add(new("User-Agent", Next()));
                    break;

                case "-e" or "--referer":
                    data.Headers.Add(new("Referer", Next()));
                    break;

                case "--url":
                    url = Next();
                    break;

                case "-G" or "--get":
                    getStyle = true;
                    break;

                case "-I" or "--head":
                    method = "HEAD";
                    break;

                default:
                    // The value is skipped too, so that e.g. "-o out.txt" does not take "out.txt"
                    // as the URL.
                    if (IgnoredWithValue.Contains(t))
                        Next();   // skip its value too
                    else if (!t.StartsWith('-') && url is null)
                        url = t;  // a bare argument is the URL
                    break;
                    // everything else — -L, -k, -s, -i, --compressed, etc. — is dropped
            }
        }

        data.Url = url ?? "";

        var contentType = data.Headers.FirstOrDefault(h => h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))?.Value ?? "";

        // --- -G: data rides on the URL as a query string -----------------------
        if (getStyle && (dataParts.Count > 0 || urlParts.Count > 0))
        {
            // --data-urlencode values are encoded here, as curl does: the name before "=" is kept as
            // typed, and a part with no name ("value" or "=value") is encoded whole.
            var query = string.Join("&", dataParts.Concat(urlParts.Select(p =>
            {
                var eq = p.IndexOf('=');
                return (eq > 0 ? p[..(eq + 1)] : "") + Uri.EscapeDataString(p[(eq + 1)..]);
            })));
            // Appends with "&" when the URL already has a query, e.g. "x?a=1" plus "b=2" gives
            // "x?a=1&b=2".
            data.Url += (data.Url.Contains('?') ? "&" : "?") + query;
        }

        // --- multipart form fields ---------------------------------------------
        else if (formParts.Count > 0)
        {
            data.Body.Mode = "formdata";
            foreach (var f in formParts)
            {
                var eq = f.IndexOf('=');
                // A part without "=", or with an empty key, is skipped.
                if (eq <= 0) continue;
                var key = f[..eq];
                var value = f[(eq + 1)..];
                // For "@file;type=text/plain" only the path before ";" is kept, with quotes
                // stripped.
                if (value.StartsWith('@'))   // -F key=@path (a file) or Key=@file;type=...
                    data.Body.FormData.Add(new(key, value[1..].Split(';')[0].Trim('"')) { Type = "file" });
                else
                    data.Body.FormData.Add(new(key, value.Trim('"')));
            }
            // A multipart Content-Type is removed because it carries its own boundary, which must
            // match the body being sent.
            data.Headers.RemoveAll(h => h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)
                                        && h.Value.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase));
        }

        // --- encoded form fields ------------------------------------------------
        else if (urlParts.Count > 0 || (dataParts.Count > 0 && (contentType.Contains("x-www-form-urlencoded")
                || (contentType == "" && dataParts.All(LooksLikeForm)))))
        {
            data.Body.Mode = "urlencoded";
            // -d values are already encoded, so they are split on "&" and decoded with "+" read as
            // a space; --data-urlencode values are kept as typed.
            foreach (var part in dataParts.SelectMany(p => p.Split('&')))
            {
                var eq = part.IndexOf('=');
                data.Body.UrlEncoded.Add(eq < 0
                    ? new(part, "")
                    : new(Uri.UnescapeDataString(part[..eq].Replace('+', ' ')), Uri.UnescapeDataString(part[(eq + 1)..].Replace('+', ' '))));
            }
            foreach (var part in urlParts)
            {
                var eq = part.IndexOf('=');
                data.Body.UrlEncoded.Add(eq < 0 ? new(part, "") : new(part[..eq], part[(eq + 1)..]));
            }
            // Any Content-Type is removed here, so the urlencoded mode sets its own.
            data.Headers.RemoveAll(h => h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase));
        }

        // --- raw / JSON etc. ------------------------------------------------------
        else if (dataParts.Count > 0)
        {
            data.Body.Mode = "raw";
            // Several -d values are joined with "&", as curl joins them.
            data.Body.RawText = string.Join("&", dataParts);
            // An explicit Content-Type decides the language; otherwise a body that starts with "{"
            // or "[" is treated as JSON.
            data.Body.Language = contentType.Contains("json") ? "json"
                : contentType.Contains("xml") ? "xml"
                : data.Body.RawText.TrimStart().StartsWith('{') || data.Body.RawText.TrimStart().StartsWith('[') ? "json"
                : "text";
            if (data.Body.Language == "json" && Formatter.TryFormatJson(data.Body.RawText, out var pretty))
                data.Body.RawText = pretty;
        }

        var hasBody = data.Body.Mode != "none";
        // An explicit -X or -I wins; otherwise the method is POST when a body was found and GET
        // otherwise.
        data.Method = method ?? (hasBody ? "POST" : "GET");
        return data;
    }

    /// <summary>True if the piece of data is a key=value form, not arbitrary text.</summary>
    private static bool LooksLikeForm(string s) =>
        !s.TrimStart().StartsWith('{') && !s.TrimStart().StartsWith('[')
        && !s.TrimStart().StartsWith('<') && s.Contains('=');

    // -------------------------------------------------------------------------
    // Tokenising
    // -------------------------------------------------------------------------

    /// <summary>Removes shell line-continuations (\ ; ^ ; `) so the command is one line.</summary>
    private static string Normalise(string text)
    {
        text = text.Trim();
        // `^` is cmd.exe's continuation character, so on a Windows paste requoting must read one
        // literally. Only done for a Windows command — on sh, a caret is a perfectly ordinary character.
        var windows = text.Contains("^\n") || text.Contains("^\r\n") || text.Contains("^\"");
        text = text.Replace("\\\r\n", " ").Replace("\\\n", " ")
                   .Replace("`\r\n", " ").Replace("`\n", " ");
        if (windows)  // ^^ is an escaped ^, and ^" / ^<c> is just the character
        {
            text = text.Replace("^\r\n", " ").Replace("^\n", " ");   // cmd.exe: ^ at end of line
            var sb = new StringBuilder(text.Length);
            for (var i = 0; i < text.Length; i++)
            {
                // "^^" gives "^" and "^x" gives "x"; a caret at the very end is kept as it is.
                if (text[i] == '^' && i + 1 < text.Length) sb.Append(text[++i]);
                else sb.Append(text[i]);
            }
            text = sb.ToString();
        }
        return text;
    }

    /// <summary>Splits a command line into arguments, honouring the three quoting styles shells use.</summary>
    private static List<string> Tokenize(string text)
    {
        var tokens = new List<string>();
        var sb = new StringBuilder();
        var inToken = false;

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];

            if (char.IsWhiteSpace(c))
            {
                if (inToken) { tokens.Add(sb.ToString()); sb.Clear(); inToken = false; }
                continue;
            }
            inToken = true;

            // $'...' — ANSI-C quoting: escape sequences are interpreted
            if (c == '$' && i + 1 < text.Length && text[i + 1] == '\'')
            {
                // Skips past "$'"; an unclosed quote runs to the end of the text, and the loop's
                // i++ moves past the closing quote.
                i += 2;
                while (i < text.Length && text[i] != '\'')
                {
                    if (text[i] == '\\' && i + 1 < text.Length)
                    {
                        var n = text[++i];
                        // Only \n, \t and \r are translated; any other escaped character stands
                        // for itself, e.g. \' gives '.
                        sb.Append(n switch { 'n' => '\n', 't' => '\t', 'r' => '\r', _ => n });
                    }
                    else sb.Append(text[i]);
                    i++;
                }
                continue;
            }

            // '...' — literal, no escapes at all
            if (c == '\'')
            {
                i++;
                while (i < text.Length && text[i] != '\'') sb.Append(text[i++]);
                continue;
            }

            // "..." — a backslash only escapes ", \, $ and `
            if (c == '"')
            {
                i++;
                while (i < text.Length && text[i] != '"')
                {
                    // Any other backslash is kept literally, so "a\nb" keeps both the backslash
                    // and the n.
                    if (text[i] == '\\' && i + 1 < text.Length && "\"\\$`".Contains(text[i + 1])) i++;
                    sb.Append(text[i]);
                    i++;
                }
                continue;
            }

            // outside quotes a backslash escapes the next character
            if (c == '\\' && i + 1 < text.Length)
            {
                i++;
                sb.Append(text[i]);
                continue;
            }
            sb.Append(c);
        }
        if (inToken) tokens.Add(sb.ToString());
        return tokens;
    }

    /// <summary>Quotes a value for a POSIX shell.</summary>
    private static string Quote(string s) => "'" + s.Replace("'", "'\\''") + "'";

    // -------------------------------------------------------------------------
    // Building
    // -------------------------------------------------------------------------

    /// <summary>Builds the curl command for a request, with environment variables already filled in.</summary>
    public static string ToCurl(RequestData d, AuthSettings auth, VariableResolver vars)
    {
        var lines = new List<string>();          // argv; joined with shell line-continuations
        var url = vars.Resolve(d.Url);

        // A query-string API key is escaped and added to the URL, since curl has no separate
        // option for it.
        if (auth.Type == "apikey" && auth.ApiKeyLocation == "query" && auth.ApiKeyName.Length > 0)
            url += (url.Contains('?') ? "&" : "?")
                 + Uri.EscapeDataString(vars.Resolve(auth.ApiKeyName)) + "="
                 + Uri.EscapeDataString(vars.Resolve(auth.ApiKeyValue));

        lines.Add("curl --location --request " + d.Method.ToUpperInvariant() + " " + Quote(url));

        foreach (var h in d.Headers.Where(h => h.Enabled && !h.IsEmpty))
            lines.Add("--header " + Quote(vars.Resolve(h.Key) + ": " + vars.Resolve(h.Value)));

        switch (auth.Type)
        {
            case "bearer":
                lines.Add("--header " + Quote("Authorization: Bearer " + vars.Resolve(auth.Token)));
                break;
            case "basic":
                lines.Add("--user " + Quote(vars.Resolve(auth.Username) + ":" + vars.Resolve(auth.Password)));
                break;
            case "apikey" when auth.ApiKeyLocation == "header":
                lines.Add("--header " + Quote(vars.Resolve(auth.ApiKeyName) + ": " + vars.Resolve(auth.ApiKeyValue)));
                break;
        }

        var b = d.Body;
        switch (b.Mode)
        {
            case "raw":
                // A default Content-Type is added from the body language only when no enabled
                // header sets one.
                if (!d.Headers.Any(h => h.Enabled && h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)))
                {
                    var ct = b.Language switch { "json" => "application/json", "xml" => "application/xml", "html" => "text/html", "javascript" => "application/javascript", _ => "text/plain" };
                    lines.Add("--header " + Quote("Content-Type: " + ct));
                }
                lines.Add("--data-raw " + Quote(vars.Resolve(b.RawText)));
                break;
            case "urlencoded":
                foreach (var p in b.UrlEncoded.Where(p => p.Enabled && !p.IsEmpty))
                    lines.Add("--data-urlencode " + Quote(vars.Resolve(p.Key) + "=" + vars.Resolve(p.Value)));
                break;
            case "formdata":
                foreach (var p in b.FormData.Where(p => p.Enabled && !p.IsEmpty))
                    lines.Add(p.IsFile
                        ? "--form " + Quote(vars.Resolve(p.Key) + "=@\"" + vars.Resolve(p.Value) + "\"")
                        : "--form " + Quote(vars.Resolve(p.Key) + "=\"" + vars.Resolve(p.Value) + "\""));
                break;
            case "file":
                lines.Add("--data-binary " + Quote("@" + vars.Resolve(b.FilePath)));
                break;
        }
        // Arguments are joined with " \" and a newline, giving one argument per line for a POSIX
        // shell.
        return string.Join(" \\\n", lines);
    }
}
