using System.Text.Json.Serialization;

using CommunityToolkit.Mvvm.ComponentModel;

namespace Courier.Models;

/// <summary>
/// Pulls one value out of a response into a variable, so a token or an id from
/// one request feeds the next without a script. Built like <see cref="TestRule"/>.
/// </summary>
public partial class ExtractRule : EditableRow
{
    /// <summary>
    /// The stored Source values; PostmanScripts.GenerateJs writes the same meaning for each.
    /// </summary>
    public static readonly Option[] Sources =
    {
        new("json", "JSON value"),
        new("header", "Header"),
        new("regex", "Regex on the body"),
    };

    /// <summary>The three scopes GenerateJs maps to pm.environment, pm.collectionVariables and pm.globals.</summary>
    public static readonly Option[] Scopes =
    {
        new("environment", "Environment"),
        new("collection", "Collection"),
        new("globals", "Globals"),
    };

    [ObservableProperty] private bool _enabled = true;
    [ObservableProperty] private string _source = "json";

    /// <summary>The JSON path, header name or regex, by source.</summary>
    [ObservableProperty] private string _expression = "";

    [ObservableProperty] private string _variable = "";
    [ObservableProperty] private string _scope = "environment";

    /// <summary>
    /// Empty only while it still matches a new rule, so picking another source or scope on the
    /// blank row fills it. Enabled is not considered.
    /// </summary>
    [JsonIgnore]
    public override bool IsEmpty =>
        Expression.Length == 0 && Variable.Length == 0 && Source == "json" && Scope == "environment";

    /// <summary>Copies every field; a new field has to be added here too.</summary>
    public ExtractRule Clone() => new()
    {
        Enabled = Enabled,
        Source = Source,
        Expression = Expression,
        Variable = Variable,
        Scope = Scope,
    };
}
