using System.Collections;
using System.Collections.Generic;
using Admission;

namespace Reporting;

/// <summary>
/// A list whose published snapshot changes only when its membership changes.
/// Reads between changes share the published instance.
/// </summary>
internal sealed class SnapshotList<T> : System.Collections.Generic.IReadOnlyList<T>
{
    #region Fields

    /// <summary>The list members.</summary>
    private readonly System.Collections.Generic.List<T> _items = new System.Collections.Generic.List<T>();

    /// <summary>The read-only view of the current membership.</summary>
    private System.Collections.Generic.IReadOnlyList<T> _snapshot;

    #endregion

    #region IReadOnlyList

    /// <inheritdoc />
    public int Count => _items.Count;

    /// <inheritdoc />
    public T this[int index] => _items[index];

    #endregion

    #region Methods

    /// <summary>
    /// Gets the current membership as a shared immutable list.
    /// </summary>
    /// <returns>A stable snapshot that will not observe additions or removals made later.</returns>
    public System.Collections.Generic.IReadOnlyList<T> Snapshot => _snapshot ?? (_snapshot = new ArrayReadOnlyList<T>(_items.ToArray()));

    /// <summary>
    /// Appends a member.
    /// </summary>
    /// <param name="value">The member to append.</param>
    public void Add(T value)
    {
        _items.Add(value);

        // Any change to membership invalidates the cached snapshot, and the next Snapshot read
        // builds a new one.
        _snapshot = null;
    }

    /// <summary>
    /// Removes every member.
    /// </summary>
    public void Clear()
    {
        _items.Clear();

        _snapshot = null;
    }

    /// <summary>
    /// Removes the member at the specified zero-based position.
    /// </summary>
    /// <param name="index">The zero-based position to remove.</param>
    public void RemoveAt(int index)
    {
        _items.RemoveAt(index);

        _snapshot = null;
    }

    /// <summary>
    /// Removes every member matching the specified predicate.
    /// </summary>
    public void RemoveMatching(System.Predicate<T> predicate)
    {
        // The snapshot is kept when nothing was removed, so readers holding it keep the same
        // instance.
        if (_items.RemoveAll(predicate) > 0)
            _snapshot = null;
    }

    /// <summary>
    /// Returns the zero-based position of the first member matching the predicate.
    /// </summary>
    public int FindIndex(System.Predicate<T> predicate) => _items.FindIndex(predicate);

    #endregion

    #region IEnumerable

    /// <inheritdoc />
    public System.Collections.Generic.IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

    /// <inheritdoc />
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    #endregion
}
