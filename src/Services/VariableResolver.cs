using System.Text.RegularExpressions;
using Courier.Models;

namespace Courier.Services;

/// <summary>
/// Fills in <c>{{name}}</c> placeholders. The scopes are given in order of precedence
/// (environment, then collection, then globals), so the first that defines a name wins.
/// A placeholder nothing defines stays as written, so <see cref="FindPlaceholders"/> can report it.
/// </summary>
public sealed class VariableResolver
{
    private static readonly Regex Placeholder = new(@"\{\{\s*([^{}]+?)\s*\}\}", RegexOptions.Compiled);

    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);

    public VariableResolver(params IEnumerable<KeyValueItem>?[] scopes)
    {
        foreach (var scope in scopes)
            foreach (var item in scope ?? [])
                _values.TryAdd(item.Key.Trim(), item.Value);
    }

    public string Resolve(string text) =>
        string.IsNullOrEmpty(text) ? text ?? ""
            : Placeholder.Replace(text, m => _values.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);

    /// <summary>The names still inside <c>{{…}}</c>, each once, in order of appearance.</summary>
    public static List<string> FindPlaceholders(string text) =>
        Placeholder.Matches(text).Select(m => m.Groups[1].Value).Distinct().ToList();
}
