using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Xml;
using System.Xml.Linq;

namespace Courier.Services;

/// <summary>Pretty-printing for JSON and XML, used in the response viewer and the builder.</summary>
public static class Formatter
{
    /// <summary>Re-indents JSON. Returns false (and leaves the text alone) when it isn't valid JSON.</summary>
    public static bool TryFormatJson(string text, out string pretty)
    {
        // pretty starts out as the input, so a false result still hands back the original text.
        pretty = text;
        if (string.IsNullOrWhiteSpace(text)) return false;
        try
        {
            // Trailing commas and comments are accepted, so loosely written JSON still formats;
            // the output never contains comments.
            using var doc = JsonDocument.Parse(text, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
                MaxDepth = 512,
            });
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
            {
                Indented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                MaxDepth = 512,
            }))
                doc.WriteTo(writer);
            pretty = Encoding.UTF8.GetString(stream.ToArray());
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>Re-indents XML. Returns false (and leaves the text alone) when it isn't valid XML.</summary>
    public static bool TryFormatXml(string text, out string pretty)
    {
        pretty = text;
        if (string.IsNullOrWhiteSpace(text)) return false;
        try
        {
            var doc = XDocument.Parse(text);
            // XDocument.ToString leaves out the declaration, so it is put back on a line of its
            // own.
            pretty = (doc.Declaration is not null ? doc.Declaration + Environment.NewLine : "") + doc;
            return true;
        }
        catch (XmlException) { return false; }
    }

    /// <summary>Formats according to the language highlight name; otherwise tries JSON then XML.</summary>
    public static bool TryFormat(string text, string language, out string pretty) => language switch
    {
        "json" => TryFormatJson(text, out pretty),
        "xml" => TryFormatXml(text, out pretty),
        _ => TryFormatJson(text, out pretty) || TryFormatXml(text, out pretty),
    };

    /// <summary>Human-readable byte count, e.g. "1.4 KB".</summary>
    public static string Size(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0.##} KB",
        _ => $"{bytes / (1024.0 * 1024.0):0.##} MB",
    };
}
