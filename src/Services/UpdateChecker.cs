using System.Net.Http;
using System.Text.Json;

namespace Courier.Services;

/// <summary>A newer version and the page to get it from.</summary>
public sealed record UpdateInfo(Version Version, string Url);

/// <summary>
/// Reads a small JSON feed such as {"version": "1.2.0", "url": "https://…"}. Errors are thrown so
/// the caller can stay silent for the daily check and report them when the user asks.
/// </summary>
public static class UpdateChecker
{
    public static bool IsConfigured => ProductInfo.UpdateFeedUrl.Length > 0;

    /// <summary>Null when ProductInfo.Version is the feed's version or newer.</summary>
    public static async Task<UpdateInfo?> CheckAsync(string feedUrl, CancellationToken ct = default)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.UserAgent.ParseAdd("SytaZo/" + ProductInfo.VersionText);
        using var feed = JsonDocument.Parse(await http.GetStringAsync(feedUrl, ct));

        string? versionText = feed.RootElement.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        string? url = feed.RootElement.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() : null;
        // The page is opened in the browser, so only a web address is accepted.
        if (!Version.TryParse(versionText, out var version)
            || !Uri.TryCreate(url, UriKind.Absolute, out var page) || (page.Scheme != "https" && page.Scheme != "http"))
            throw new FormatException("The SytaZo update feed doesn't give a version and a web page.");

        return Full(version) > Full(ProductInfo.Version) ? new UpdateInfo(version, page.ToString()) : null;
    }

    /// <summary>Missing parts count as 0, so "1.2" and "1.2.0.0" compare as equal.</summary>
    private static Version Full(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
