using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Courier.Models;

/// <summary>
/// A node in the collection tree: a folder or a request. Holds both the
/// editable typed data and a snapshot of the original JSON object, so save
/// can overlay edits onto the original (round-tripping unknown fields).
/// </summary>
public abstract partial class CollectionNode : ObservableObject
{
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private bool _isVisible = true;
    [ObservableProperty] private bool _isSelected;

    public string Description { get; set; } = "";

    public FolderNode? Parent { get; set; }

    /// <summary>Original Postman JSON object for this item (round-trip base).</summary>
    public JsonObject? Original { get; set; }

    /// <summary>
    /// Walks up through Parent until a CollectionModel is found; a detached node gives null.
    /// </summary>
    public CollectionModel? Collection =>
        this as CollectionModel ?? Parent?.Collection;

    /// <summary>Human-readable path, e.g. "api / v2 / users".</summary>
    public string Path
    {
        get
        {
            var parts = new List<string>();
            // Inserting at the front builds the path root first; the walk stops at a node with no
            // Parent.
            for (CollectionNode? n = this; n != null; n = n.Parent)
                parts.Insert(0, n.Name);
            return string.Join(" / ", parts);
        }
    }
}

public class FolderNode : CollectionNode
{
    public ObservableCollection<CollectionNode> Children { get; } = new();

    /// <summary>Folder-level auth (the "Authorization" tab on a folder/collection).</summary>
    public AuthSettings Auth { get; set; } = new() { Type = AuthSettings.Inherit };

    public void Add(CollectionNode node)
    {
        // Parent is set before adding so handlers reacting to the collection change already see
        // the correct parent.
        node.Parent = this;
        Children.Add(node);
    }

    public void Insert(int index, CollectionNode node)
    {
        node.Parent = this;
        Children.Insert(index, node);
    }

    /// <summary>All nodes below this folder (recursive, in order).</summary>
    public IEnumerable<CollectionNode> Descendants()
    {
        // Depth-first pre-order: each folder comes before its own contents.
        foreach (var child in Children)
        {
            yield return child;
            if (child is FolderNode f)
                foreach (var d in f.Descendants()) yield return d;
        }
    }
}

public class CollectionModel : FolderNode
{
    /// <summary>
    /// A new random id is made per instance; loaded collections keep it only if the reader
    /// overwrites it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public KeyValueList Variables { get; set; } = new();
    public string FilePath { get; set; } = ""; // absolute path when loaded/saved

    /// <summary>
    /// A collection is the tree root with nothing to inherit from, so it starts with no auth.
    /// </summary>
    public CollectionModel() => Auth = new AuthSettings { Type = AuthSettings.None };
}
