using System.Collections.Generic;
using System.Linq;

namespace Courier.Models;

/// <summary>
/// The request half of a tab — everything a request is, with no UI held onto,
/// so the same object is both what the editor binds to and what gets sent.
/// </summary>
public class RequestData
{
    /// <summary>
    /// Deep copy: lists get cloned items, and Body and Auth their own clones, so later edits don't
    /// reach the copy. A new property must be added here too.
    /// </summary>
    public RequestData Clone() => new()
    {
        Method = Method,
        Url = Url,
        Params = Params.Select(p => p.Clone()).ToList(),
        Headers = Headers.Select(h => h.Clone()).ToList(),
        Body = Body.Clone(),
        Auth = Auth.Clone(),
        Tests = Tests.Select(t => t.Clone()).ToList(),
        Extracts = Extracts.Select(e => e.Clone()).ToList(),
    };

    /// <summary>
    /// A fresh request is a GET to an empty URL with no parameters, headers, tests or extracts.
    /// </summary>
    public string Method { get; set; } = "GET";
    public string Url { get; set; } = "";
    /// <summary>
    /// Plain lists: the trailing-blank behaviour of the editor lists doesn't apply here.
    /// </summary>
    public List<KeyValueItem> Params { get; set; } = new();
    public List<KeyValueItem> Headers { get; set; } = new();
    public BodyData Body { get; set; } = new();
    public AuthSettings Auth { get; set; } = new();

    /// <summary>Checked against the response once it arrives, like JavaScript
    /// tests but without writing any.</summary>
    public List<TestRule> Tests { get; set; } = new();

    /// <summary>Values pulled out of the response, ready for an unused test or
    /// the export dialog.</summary>
    public List<ExtractRule> Extracts { get; set; } = new();
}
