using System.Text;

namespace Courier.Services;

/// <summary>An HTTP response — status, time, headers and the raw body.</summary>
public sealed class ResponseResult
{
    public int StatusCode { get; init; }
    public string ReasonPhrase { get; init; } = "";
    public string HttpVersion { get; init; } = "";
    public long ElapsedMs { get; init; }
    public byte[] Body { get; init; } = [];
    public List<KeyValuePair<string, string>> Headers { get; init; } = [];
    public string RequestUrl { get; init; } = "";

    public string? ContentType { get; init; }
    public string? Charset { get; init; }
    public string? Error { get; init; }
    public string? ErrorDetail { get; init; }

    private string? _bodyText;

    /// <summary>Body decoded to text using the response's charset (UTF-8 by default).</summary>
    public string BodyText => _bodyText ??= Decode(Body, Charset);

    private static string Decode(byte[] body, string? charset)
    {
        var encoding = Encoding.UTF8;
        if (!string.IsNullOrWhiteSpace(charset))
        {
            // Quotes around the charset are stripped, e.g. "\"utf-8\"" becomes utf-8.
            try { encoding = Encoding.GetEncoding(charset.Trim('"')); }
            catch (ArgumentException) { /* unknown charset: keep UTF-8 */ }
        }
        // A leading byte-order mark is removed so it does not end up in the displayed text or trip
        // up the JSON and XML formatters.
        return encoding.GetString(body).TrimStart('\uFEFF');
    }
}
