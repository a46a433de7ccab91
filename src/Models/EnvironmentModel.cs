using System;
using System.Text.Json.Nodes;

using CommunityToolkit.Mvvm.ComponentModel;

namespace Courier.Models;

/// <summary>
/// An environment or the globals set — a list of variables a request's
/// {{name}} placeholders resolve against. One of these may be active at a
/// time, plus the workspace globals which are always consulted.
/// </summary>
public partial class EnvironmentModel : ObservableObject
{
    [ObservableProperty] private string _name = "";

    /// <summary>
    /// Each new instance gets a fresh GUID string; setting Id on load replaces it, so a loaded
    /// environment keeps the identity it was saved with.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// The known variables. The trailing blank row
    /// <see cref="EditableRowList{T}"/> adds is not an entry
    /// here — its empty name is dropped on save.
    /// </summary>
    public KeyValueList Variables { get; set; } = new();

    /// <summary>
    /// True for the workspace globals set, which lives in globals.json and
    /// cannot be edited, deleted or activated away.
    /// </summary>
    public bool IsGlobals { get; set; }

    /// <summary>
    /// True for the blank row shown when the app has nothing to show. It is not
    /// real and never saved.
    /// </summary>
    public bool IsPlaceholder { get; set; }

    /// <summary>The raw JSON as it was loaded, for anything this model doesn't model.</summary>
    public JsonObject Original { get; set; }

    /// <summary>
    /// Starts empty; nothing in this model sets or checks it.
    /// </summary>
    public string FilePath { get; set; } = "";
}
