using CommunityToolkit.Mvvm.ComponentModel;

namespace Courier.Models;

/// <summary>A request node in the collection tree — holds the editable request data.</summary>
public partial class RequestNode : CollectionNode
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Method))]
    private RequestData _data = new();

    /// <summary>
    /// Method reflects only whole Data replacement; edits inside the same Data do not raise a
    /// change for it.
    /// </summary>
    public string Method => Data.Method;

    public bool HasScripts { get; set; }
}
