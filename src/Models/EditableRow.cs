using System.Text.Json.Serialization;

using CommunityToolkit.Mvvm.ComponentModel;

namespace Courier.Models;

/// <summary>
/// One row in a set of key/value editors, which keep a blank row at the end so
/// there is always somewhere to type a new one — the row stops being blank the
/// moment it has anything in it.
/// </summary>
public abstract class EditableRow : ObservableObject
{
    /// <summary>
    /// The owning list appends a blank row whenever its last row reports false here.
    /// </summary>
    [JsonIgnore]
    public abstract bool IsEmpty { get; }
}
