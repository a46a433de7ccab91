using System.Text.Json.Serialization;

using CommunityToolkit.Mvvm.ComponentModel;

namespace Courier.Models;

/// <summary>
/// A row with an enable toggle and a key/value pair — the shape of headers,
/// query parameters, path and environment variables.
/// </summary>
public partial class KeyValueItem : EditableRow
{
    public KeyValueItem()
    {
    }

    /// <summary>
    /// Writes the backing fields directly, so no change notifications fire; nothing can be
    /// subscribed yet.
    /// </summary>
    public KeyValueItem(string key, string value, bool enabled = true)
    {
        _key = key;
        _value = value;
        _enabled = enabled;
    }

    // These are what the editor binds to, so INotifyPropertyChanged has to be
    // raised explicitly rather than assumed.
    [ObservableProperty] private bool _enabled = true;
    [ObservableProperty] private string _key = "";
    [ObservableProperty] private string _value = "";

    /// <summary>Row notes, for form fields — ignored when the request is sent.</summary>
    [ObservableProperty] private string _description = "";

    /// <summary>"text" or "file" — form fields only; ignored elsewhere.</summary>
    [ObservableProperty] private string _type = "text";

    /// <summary>
    /// IsFile is computed from Type, so bindings on it need their own notification whenever Type
    /// changes.
    /// </summary>
    partial void OnTypeChanged(string value) => OnPropertyChanged(nameof(IsFile));

    /// <summary>
    /// Enabled and Type don't count, so toggling the blank row or switching it to file leaves it
    /// blank and adds no extra row.
    /// </summary>
    [JsonIgnore]
    public override bool IsEmpty => string.IsNullOrEmpty(Key) && string.IsNullOrEmpty(Value) && string.IsNullOrEmpty(Description);

    /// <summary>
    /// Whether this row is a file field — the toggle is per row now, so each
    /// field says which kind it is instead of the whole body having one mode.
    /// </summary>
    [JsonIgnore]
    public bool IsFile => Type == "file";

    /// <summary>
    /// Copies every field; a field added to the row has to be added here too, or copies silently
    /// drop it.
    /// </summary>
    public KeyValueItem Clone() => new()
    {
        Enabled = Enabled,
        Key = Key,
        Value = Value,
        Description = Description,
        Type = Type,
    };
}
