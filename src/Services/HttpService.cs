/*
 * Builds HTTP requests from the editor's request data and sends them through one long-lived
 * HttpClient, then turns replies and failures into results ready to display. Build is static: it
 * resolves variables, checks the URL, then applies the body, the header table, auth and default
 * headers, in that order. SendAsync sends the built message on the current client and packs
 * status, headers, timing and body bytes. The client and its handler are rebuilt when the
 * redirect, cookie or certificate settings change or cookies are cleared, while every client built
 * between clears shares one cookie container. Explain maps exceptions from sending into a title
 * and a detail.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Courier.Models;

namespace Courier.Services;

/// <summary>
/// Owns the underlying HttpClient. A fresh client can be created when the user
/// changes connection settings; the cookie container survives that so sessions
/// persist like they do in Postman.
/// </summary>
public sealed class HttpService : IDisposable
{
    /// <summary>
    /// Replaced, never mutated, by Configure and ClearCookies; SendAsync always reads whichever
    /// instance is current.
    /// </summary>
    private HttpClient _client;
    private AppSettings _settings;

    /// <summary>
    /// Handed to each handler when it is created; a handler keeps the container it was built with,
    /// so replacing this property alone does not affect an existing client.
    /// </summary>
    public CookieContainer Cookies { get; private set; } = new();

    public HttpService(AppSettings settings)
    {
        _settings = settings.Clone();
        // The Cookies initializer has already run at this point, so the first handler gets that
        // container.
        _client = CreateClient(_settings);
    }

    public void Configure(AppSettings settings)
    {
        // Only these three settings feed the handler, so any other change just stores the new
        // settings and keeps the existing client and its connection pool.
        if (settings.VerifySsl == _settings.VerifySsl
            && settings.FollowRedirects == _settings.FollowRedirects
            && settings.UseCookies == _settings.UseCookies)
        {
            _settings = settings.Clone();
            return;
        }
        _settings = settings.Clone();
        // The new client is assigned before the old one is disposed, so _client never refers to a
        // disposed instance.
        var old = _client;
        _client = CreateClient(_settings);
        old.Dispose();
    }

    public void ClearCookies()
    {
        // This must happen before CreateClient, which reads Cookies; the rebuild is needed because
        // the current handler still holds the old container.
        Cookies = new CookieContainer();
        var old = _client;
        _client = CreateClient(_settings);
        old.Dispose();
    }

    public void Dispose() => _client.Dispose();

    private HttpClient CreateClient(AppSettings s)
    {
        // Each call creates its own handler, owned by the returned HttpClient and disposed with
        // it; pooled connections older than two minutes are not reused.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = s.FollowRedirects,
            AutomaticDecompression = DecompressionMethods.All,
            UseCookies = s.UseCookies,
            CookieContainer = Cookies,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            // Windows proxy support: pick up the same proxy the browser/OS uses,
            // including credentials for authenticated corporate proxies.
            DefaultProxyCredentials = CredentialCache.DefaultCredentials
        };
        if (!s.VerifySsl)
            handler.SslOptions.RemoteCertificateValidationCallback =
                (_, _, _, _) => true;

        return new HttpClient(handler)
        {
            Timeout = Timeout.InfiniteTimeSpan // let the UI own cancellation
        };
    }

    /// <summary>
    /// Headers that belong on HttpContent rather than on the request; Build sends table rows with
    /// these names, matched case-insensitively, to msg.Content.Headers.
    /// </summary>
    private static readonly HashSet<string> ContentHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Content-Type", "Content-Encoding", "Content-Language", "Content-Disposition",
        "Content-MD5", "Content-Range", "Content-Location", "Expires", "Last-Modified", "Allow"
    };

    public static HttpRequestMessage Build(RequestData d, AuthSettings auth, VariableResolver vars)
    {
        // Variables are resolved before the empty check, so a URL that resolves to blank text is
        // rejected too.
        var url = vars.Resolve(d.Url).Trim();
        if (url.Length == 0) throw new ArgumentException("Enter a URL first.");

        // A URL that still has {{variables}} would just fail as an invalid address.
        var unresolved = VariableResolver.FindPlaceholders(url);
        if (unresolved.Count > 0)
        {
            throw new ArgumentException(
                "The URL uses " + string.Join(", ", unresolved.Select(u => "{{" + u + "}}"))
                + ", which isn't defined. Pick an environment that defines it, or add it to the collection or globals.");
        }

        if (!url.Contains("://", StringComparison.Ordinal)) url = "http://" + url;

        if (auth.Type == "apikey" && auth.ApiKeyLocation == "query" && auth.ApiKeyName.Length > 0)
        {
            var sep = url.Contains('?') ? '&' : '?';
            url = $"{url}{sep}{Uri.EscapeDataString(vars.Resolve(auth.ApiKeyName))}="
                + $"{Uri.EscapeDataString(vars.Resolve(auth.ApiKeyValue))}";
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != "http" && uri.Scheme != "https"))
        {
            throw new ArgumentException($"\"{url}\" is not a valid http(s) URL.");
        }

        // A blank method means GET; otherwise it is trimmed and upper-cased, so post becomes POST,
        // and any other verb text is passed through.
        var method = string.IsNullOrWhiteSpace(d.Method)
            ? HttpMethod.Get
            : new HttpMethod(d.Method.Trim().ToUpperInvariant());

        // Content is null for modes with no body, which matters for content headers below.
        var msg = new HttpRequestMessage(method, uri) { Content = BuildContent(d.Body, vars) };

        // Disabled rows and rows with a blank key are skipped; keys and values are resolved
        // against variables.
        foreach (var h in d.Headers.Where(h => h.Enabled && !string.IsNullOrWhiteSpace(h.Key)))
        {
            var name = vars.Resolve(h.Key).Trim();
            var value = vars.Resolve(h.Value);
            // HttpClient computes this itself; adding a stale value throws.
            if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) continue;
            // Content headers are dropped when there is no body. In both branches, removing before
            // adding means the last enabled row with a given name wins, and a Content-Type from
            // the table replaces the one BuildContent set.
            if (ContentHeaders.Contains(name))
            {
                if (msg.Content != null)
                {
                    msg.Content.Headers.Remove(name);
                    msg.Content.Headers.TryAddWithoutValidation(name, value);
                }
            }
            else
            {
                msg.Headers.Remove(name);
                msg.Headers.TryAddWithoutValidation(name, value);
            }
        }

        // Auth is applied only if the headers table didn't set Authorization itself.
        if (!msg.Headers.Contains("Authorization"))
        {
            // Only bearer and basic are handled here; other types, including apikey, add nothing
            // in this switch.
            switch (auth.Type)
            {
                case "bearer":
                    msg.Headers.TryAddWithoutValidation("Authorization", "Bearer " + vars.Resolve(auth.Token).Trim());
                    break;
                case "basic":
                    // Example: user and pass give user:pass, which is encoded as UTF-8 and then
                    // Base64 to dXNlcjpwYXNz.
                    var pair = vars.Resolve(auth.Username) + ":" + vars.Resolve(auth.Password);
                    var b64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(pair));
                    msg.Headers.TryAddWithoutValidation("Authorization", "Basic " + b64);
                    break;
            }
        }
        // The API-key header is added only when the header table did not already set a header with
        // that name.
        if (auth.Type == "apikey" && auth.ApiKeyLocation == "header" && auth.ApiKeyName.Length > 0)
        {
            var name = vars.Resolve(auth.ApiKeyName).Trim();
            if (!msg.Headers.Contains(name))
                msg.Headers.TryAddWithoutValidation(name, vars.Resolve(auth.ApiKeyValue));
        }

        // Servers and proxies often reject requests without a User-Agent.
        if (!msg.Headers.Contains("User-Agent"))
            msg.Headers.TryAddWithoutValidation("User-Agent", "SytaZo/1.0");
        // Default headers are added last, so any User-Agent or Accept from the table is kept.
        if (!msg.Headers.Contains("Accept"))
            msg.Headers.TryAddWithoutValidation("Accept", "*/*");

        return msg;
    }

    /// <summary>
    /// Returns null for an unrecognised mode and for file mode with a blank path, and the request
    /// is then sent without content. A missing file throws FileNotFoundException, which propagates
    /// out of Build.
    /// </summary>
    private static HttpContent? BuildContent(BodyData b, VariableResolver vars)
    {
        switch (b.Mode)
        {
            case "raw":
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(vars.Resolve(b.RawText));
                var c = new ByteArrayContent(bytes);
                // The content type comes from the editor language; unlisted languages fall back to
                // text/plain, with no charset parameter.
                var type = b.Language switch
                {
                    "json" => "application/json",
                    "xml" => "application/xml",
                    "html" => "text/html",
                    "javascript" => "application/javascript",
                    _ => "text/plain"
                };
                c.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(type);
                return c;
            }
            case "urlencoded":
                // Disabled and empty pairs are skipped; keys and values are resolved before form
                // encoding.
                return new FormUrlEncodedContent(b.UrlEncoded
                    .Where(p => p.Enabled && !p.IsEmpty)
                    .Select(p => new KeyValuePair<string, string>(vars.Resolve(p.Key), vars.Resolve(p.Value))));

            case "formdata":
            {
                var multipart = new MultipartFormDataContent();
                foreach (var p in b.FormData.Where(p => p.Enabled && !p.IsEmpty))
                {
                    var name = vars.Resolve(p.Key);
                    // File parts are read fully into memory and sent with their file name and a
                    // type taken from the extension; text parts are UTF-8 bytes with no content
                    // type.
                    if (p.IsFile)
                    {
                        var path = vars.Resolve(p.Value);
                        if (!File.Exists(path))
                            throw new FileNotFoundException($"Form-data file for \"{name}\" not found: {path}");
                        var fc = new ByteArrayContent(File.ReadAllBytes(path));
                        fc.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(MimeTypes.FromPath(path));
                        multipart.Add(fc, name, Path.GetFileName(path));
                    }
                    else
                    {
                        multipart.Add(new ByteArrayContent(
                            System.Text.Encoding.UTF8.GetBytes(vars.Resolve(p.Value))), name);
                    }
                }
                return multipart;
            }
            case "file":
            {
                var path = vars.Resolve(b.FilePath);
                if (string.IsNullOrWhiteSpace(path)) return null;
                if (!File.Exists(path)) throw new FileNotFoundException("Body file not found: " + path);
                var c = new ByteArrayContent(File.ReadAllBytes(path));
                c.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(MimeTypes.FromPath(path));
                return c;
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// With no client timeout, only ct ends a stalled request, and cancellation surfaces as an
    /// exception. ElapsedMs covers sending through the last body byte, because the body is read in
    /// full before the stopwatch stops.
    /// </summary>
    public async Task<ResponseResult> SendAsync(HttpRequestMessage msg, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        using var reply = await _client.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct);
        var bytes = await reply.Content.ReadAsByteArrayAsync(ct);
        sw.Stop();

        // Flattens response headers and then content headers, one entry per value, so a header
        // with two values appears twice, in order.
        var headers = new List<KeyValuePair<string, string>>();
        foreach (var h in reply.Headers)
            foreach (var v in h.Value) headers.Add(new(h.Key, v));
        foreach (var h in reply.Content.Headers)
            foreach (var v in h.Value) headers.Add(new(h.Key, v));

        // When the reply has no reason phrase, the status enum name is used, e.g. 404 gives
        // NotFound.
        return new ResponseResult
        {
            StatusCode = (int)reply.StatusCode,
            ReasonPhrase = reply.ReasonPhrase ?? reply.StatusCode.ToString(),
            HttpVersion = reply.Version.ToString(),
            ElapsedMs = sw.ElapsedMilliseconds,
            Body = bytes,
            Headers = headers,
            ContentType = reply.Content.Headers.ContentType?.MediaType,
            Charset = reply.Content.Headers.ContentType?.CharSet,
            RequestUrl = msg.RequestUri?.ToString() ?? ""
        };
    }

    /// <summary>Translate the cryptic exceptions HttpClient throws into something readable.</summary>
    public static (string title, string detail) Explain(Exception ex)
    {
        // Walks inward only through HttpRequestException and IOException wrappers and stops at the
        // first other type, e.g. an HttpRequestException wrapping an IOException wrapping a
        // SocketException yields the SocketException.
        var inner = ex;
        while (inner.InnerException != null &&
               (inner is HttpRequestException or IOException))
            inner = inner.InnerException;

        // A TLS failure is reported as such only when the outermost exception is an
        // HttpRequestException.
        if (ex is HttpRequestException && inner is System.Security.Authentication.AuthenticationException)
            return ("SSL/TLS error", inner.Message + "\n\nIf this is an internal server with a self-signed certificate, turn off \"Verify SSL certificates\" in Settings.");

        // Host lookup failures, refused connections and timeouts get their own titles; other
        // socket codes share a generic one.
        if (inner is System.Net.Sockets.SocketException se)
        {
            return se.SocketErrorCode switch
            {
                System.Net.Sockets.SocketError.HostNotFound or System.Net.Sockets.SocketError.NoData
                    => ("Could not find the server", se.Message + "\n\nCheck the host name in the URL and your network connection."),
                System.Net.Sockets.SocketError.ConnectionRefused
                    => ("Connection refused", se.Message + "\n\nThe server is reachable but nothing is listening on that port."),
                System.Net.Sockets.SocketError.TimedOut
                    => ("Connection timed out", se.Message),
                _ => ("Could not connect", se.Message)
            };
        }

        // The fallback keeps the outer message and adds the innermost one when they differ.
        return ("Could not send request", ex.Message + (inner != ex ? "\n\n" + inner.Message : ""));
    }
}
