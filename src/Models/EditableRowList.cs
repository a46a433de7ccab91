using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Courier.Models;

/// <summary>
/// The list behind an editable grid of key/value rows. Editing a row can grow
/// the list, so it has to be observable: the grid re-sends its own edits
/// through to this, and a list that didn't notice would keep the old item.
/// </summary>
public class EditableRowList<T> : ObservableCollection<T> where T : EditableRow, new()
{
    /// <summary>
    /// While true, Changed is not raised and a removal doesn't restore the blank, so bulk work
    /// reports once.
    /// </summary>
    private bool _suppress;

    /// <summary>Raised when the list's contents change in any way — not when a
    /// row is only replaced by its edited copy on each keystroke.</summary>
    public event EventHandler Changed;

    /// <summary>
    /// A new list always starts with exactly one blank row.
    /// </summary>
    public EditableRowList() => EnsureTrailingBlank();

    public EditableRowList(IEnumerable<T> items, Func<T, T> clone)
    {
        // Suppressed so filling raises no Changed, and the blank is added once after the copies.
        _suppress = true;
        if (items != null)
            foreach (T item in items)
                Add(clone(item));
        _suppress = false;
        EnsureTrailingBlank();
    }

    /// <summary>The rows that have something in them — the ones that mean anything.</summary>
    public IEnumerable<T> Filled => this.Where(i => !i.IsEmpty);

    /// <summary>
    /// Clears the list and fills it from scratch with copies of the items, for
    /// when a whole new set of them is being shown.
    /// </summary>
    public void ReplaceAll(IEnumerable<T> items, Func<T, T> clone)
    {
        // Clearing and refilling raise a single Changed at the end instead of one per row.
        _suppress = true;
        Clear();
        if (items != null)
            foreach (T item in items)
                Add(clone(item));
        _suppress = false;
        EnsureTrailingBlank();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Adds a row before the trailing blank one, so programmatic additions — a
    /// cookie the server sets, one folder saved into another — go where a new
    /// row should, not after the blank.
    /// </summary>
    public void AddFilled(T item) => Insert(Count > 0 && this[^1].IsEmpty ? Count - 1 : Count, item);

    protected override void InsertItem(int index, T item)
    {
        // Every row is watched, so typing into the last one can grow the list.
        item.PropertyChanged += Item_PropertyChanged;
        base.InsertItem(index, item);
    }

    protected override void RemoveItem(int index)
    {
        // Unhooked first, so a removed row that is still edited elsewhere no longer affects this
        // list.
        this[index].PropertyChanged -= Item_PropertyChanged;
        base.RemoveItem(index);
        if (!_suppress)
            EnsureTrailingBlank(); // deleting a folder's last row mustn't leave it with none to type into
    }

    protected override void SetItem(int index, T item)
    {
        this[index].PropertyChanged -= Item_PropertyChanged;
        item.PropertyChanged += Item_PropertyChanged;
        base.SetItem(index, item);
    }

    protected override void ClearItems()
    {
        // Clearing doesn't put a blank back; ReplaceAll adds it once it has refilled.
        foreach (T item in this)
            item.PropertyChanged -= Item_PropertyChanged;
        base.ClearItems();
    }

    protected override void OnCollectionChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        base.OnCollectionChanged(e);
        if (!_suppress)
            Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Item_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // IsEmpty goes false the moment a row is typed in — the row after it is
        // what matters — and true again if the row empties out.
        if (e.PropertyName == nameof(EditableRow.IsEmpty))
            return;
        // Typing "b" into the blank of [a, blank] turns it into [a, b, blank].
        EnsureTrailingBlank();
        if (!_suppress)
            Changed?.Invoke(this, EventArgs.Empty);
    }

    private void EnsureTrailingBlank()
    {
        // Only the last row is checked; blank rows earlier in the list stay where they are.
        if (Count > 0 && this[^1].IsEmpty)
            return;
        // Restores the previous state rather than false, so a call made during a suppressed fill
        // stays suppressed.
        bool wasSuppressed = _suppress;
        _suppress = true; // adding the blank row isn't a change to report
        Add(new T());
        _suppress = wasSuppressed;
    }
}
