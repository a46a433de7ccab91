using System.Text.Json.Serialization;

using CommunityToolkit.Mvvm.ComponentModel;

namespace Courier.Models;

/// <summary>
/// A simple pass/fail check against a response, so test scripts don't have to
/// be JavaScript for the common cases. Built from pickers rather than free
/// text, the way the rest of the editor works.
/// </summary>
public partial class TestRule : EditableRow
{
    // String literals, not an enum, so a rule saved by a newer build whose
    // extractor knows a source this one doesn't still loads instead of failing.
    public const string Status = "status";
    public const string Time = "time";
    public const string Header = "header";
    public const string Json = "json";
    public const string Body = "body";

    /// <summary>
    /// Each entry pairs a stored Source value with its label; the values come from the constants
    /// above, which the properties below compare against.
    /// </summary>
    public static readonly Option[] Sources =
    {
        new(Status, "Status code"),
        new(Time, "Response time (ms)"),
        new(Header, "Header"),
        new(Json, "JSON value"),
        new(Body, "Body text"),
    };

    /// <summary>
    /// NeedsExpected compares against "exists" and "notExists", so renaming either value here must
    /// be matched there.
    /// </summary>
    public static readonly Option[] Operators =
    {
        new("equals", "equals"),
        new("notEquals", "does not equal"),
        new("contains", "contains"),
        new("notContains", "does not contain"),
        new("exists", "exists"),
        new("notExists", "does not exist"),
        new("lessThan", "is less than"),
        new("greaterThan", "is greater than"),
        new("matches", "matches regex"),
    };

    [ObservableProperty] private bool _enabled = true;

    /// <summary>A new status rule has nothing to ask the user about, so only
    /// the ones that need a name or path show that box.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsProperty), nameof(PropertyHint))]
    private string _source = Status;

    [ObservableProperty] private string _property = "";

    /// <summary>
    /// Changing the operator re-evaluates NeedsExpected for bindings.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsExpected))]
    private string _operator = "equals";

    [ObservableProperty] private string _expected = "";

    /// <summary>
    /// Empty only while it still matches a new rule; picking Time on the blank row fills it and
    /// adds another blank. Enabled is not considered.
    /// </summary>
    [JsonIgnore]
    public override bool IsEmpty =>
        Property.Length == 0 && Expected.Length == 0 && Source == Status && Operator == "equals";

    /// <summary>
    /// Only Header and Json sources take a name or path; the box stays hidden for the rest.
    /// </summary>
    [JsonIgnore]
    public bool NeedsProperty => Source == Header || Source == Json;

    [JsonIgnore]
    public bool NeedsExpected => Operator is not ("exists" or "notExists");

    [JsonIgnore]
    public string PropertyHint => Source == Header ? "Header name, e.g. Content-Type"
        : Source == Json ? "Path, e.g. data.items[0].id"
        : "";

    /// <summary>
    /// Copies every field, Enabled included; a new field has to be added here too.
    /// </summary>
    public TestRule Clone() => new()
    {
        Enabled = Enabled,
        Source = Source,
        Property = Property,
        Operator = Operator,
        Expected = Expected,
    };
}
