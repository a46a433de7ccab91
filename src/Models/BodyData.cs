using System.Collections.Generic;
using System.Linq;

namespace Courier.Models;

/// <summary>
/// The body half of a request — a choice of shape (raw text, URL-encoded,
/// multipart, binary) with the parts of each shape kept side by side, so
/// switching between mode tabs never loses what's typed in the others.
/// </summary>
public class BodyData
{
    /// <summary>
    /// Mode holds one of these strings. The two list modes carry a Mode suffix because a constant
    /// can't share a name with the UrlEncoded and FormData properties.
    /// </summary>
    public const string None = "none";
    public const string Raw = "raw";
    public const string UrlEncodedMode = "urlencoded";
    public const string FormDataMode = "formdata";
    public const string File = "file";

    /// <summary>
    /// The first value of each pair is what Language stores; the second is the label shown.
    /// </summary>
    public static readonly Option[] Languages =
    {
        new("text", "Text"),
        new("json", "JSON"),
        new("xml", "XML"),
        new("html", "HTML"),
        new("javascript", "JavaScript"),
    };

    /// <summary>
    /// List rows are cloned one by one, so the copy shares no rows with this body.
    /// </summary>
    public BodyData Clone() => new()
    {
        Mode = Mode,
        RawText = RawText,
        Language = Language,
        UrlEncoded = UrlEncoded.Select(p => p.Clone()).ToList(),
        FormData = FormData.Select(p => p.Clone()).ToList(),
        FilePath = FilePath,
    };

    public string Mode { get; set; } = None;
    public string RawText { get; set; } = "";
    /// <summary>
    /// Defaults to json even while Mode is None, so switching to raw starts out as JSON.
    /// </summary>
    public string Language { get; set; } = "json";
    public List<KeyValueItem> UrlEncoded { get; set; } = new();
    public List<KeyValueItem> FormData { get; set; } = new();
    public string FilePath { get; set; } = "";
}
