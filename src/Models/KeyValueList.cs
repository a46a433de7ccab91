using System.Collections.Generic;
using System.Linq;

namespace Courier.Models;

/// <summary>
/// The key/value rows behind the headers, query params, path and environment
/// variable editors — see <see cref="EditableRowList{T}"/> for the behaviour
/// they share with the test/extract grids.
/// </summary>
public class KeyValueList : EditableRowList<KeyValueItem>
{
    public KeyValueList()
    {
    }

    /// <summary>
    /// Rows are cloned on the way in, so edits here never reach the caller's items.
    /// </summary>
    public KeyValueList(IEnumerable<KeyValueItem> items) : base(items, i => i.Clone())
    {
    }

    /// <summary>The rows that are on, have a key, and mean something — what
    /// actually goes into the request or resolves a placeholder.</summary>
    public IEnumerable<KeyValueItem> Active => Filled.Where(i => i.Enabled && i.Key.Length > 0);

    /// <summary>
    /// Blank rows are dropped and the rest copied, so the result doesn't follow later edits.
    /// </summary>
    public List<KeyValueItem> ToList() => Filled.Select(i => i.Clone()).ToList();

    public void ReplaceAll(IEnumerable<KeyValueItem> items) => ReplaceAll(items, i => i.Clone());

    /// <summary>Sets a named value, adding or enabling its row.</summary>
    public void Set(string key, string value)
    {
        // A disabled row still exists, so reusing it keeps the list tidy.
        KeyValueItem existing = Filled.FirstOrDefault(i => i.Key == key);
        // Matches the first filled row with exactly this key, case-sensitive and enabled or not;
        // any later duplicates are left unchanged.
        if (existing != null)
        {
            existing.Value = value;
            existing.Enabled = true;
            return;
        }

        // New rows go before the trailing blank, never after it.
        AddFilled(new KeyValueItem(key, value, true));
    }
}
