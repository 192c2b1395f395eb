namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// Keeps connector rows across autosave reloads. <see cref="Follow"/> keeps
/// the row across refreshes while the stored entity still has the matching
/// id, but only while the row is at rest: a row whose own save is pending or
/// running is not overwritten, and a row whose save failed keeps its input.
/// </summary>
/// <typeparam name="TRow">The row view model.</typeparam>
/// <typeparam name="TEntry">The stored entity the rows are built from.</typeparam>
public sealed class AutosavedRows<TRow, TEntry>
    where TRow : class, IAutosavedRow<TEntry>
{
    private readonly System.Func<TEntry, Guid> _idOf;
    private readonly System.Func<TEntry, TRow> _create;
    private readonly System.Threading.Lock _gate = new();
    /// <summary>
    /// Counts saves in flight per row id; an id is present only while at least one save is running,
    /// so two overlapping saves keep the row protected until both end.
    /// </summary>
    private readonly Dictionary<Guid, int> _saving = [];

    /// <summary>
    /// Creates the rows coordinator for one entity kind.
    /// </summary>
    /// <param name="idOf">The entity's identifier.</param>
    /// <param name="create">Builds a row view model for a stored entity
    /// that has none yet.</param>
    public AutosavedRows(System.Func<TEntry, Guid> idOf, System.Func<TEntry, TRow> create)
    {
        System.ArgumentNullException.ThrowIfNull(idOf);
        System.ArgumentNullException.ThrowIfNull(create);
        _idOf = idOf;
        _create = create;
    }

    /// <summary>Marks a row's save in flight; dispose the token when it
    /// ends, success or failure.</summary>
    public IDisposable Saving(TRow row)
    {
        System.ArgumentNullException.ThrowIfNull(row);
        var id = row.Id;
        using (_gate.EnterScope())
        {
            // A missing id counts as zero, so the first save stores one.
            _saving[id] = _saving.GetValueOrDefault(id) + 1;
        }

        return new SaveScope(this, id);
    }

    /// <summary>
    /// The rows to show after a load of <paramref name="stored"/>: a row
    /// whose entity is still stored is kept — reloaded from the entity when
    /// at rest, untouched while saving or failed — one whose entity is gone
    /// is dropped, and a new entity gets a fresh row.
    /// </summary>
    public List<TRow> Follow(IReadOnlyList<TRow> current, IEnumerable<TEntry> stored)
    {
        System.ArgumentNullException.ThrowIfNull(current);
        System.ArgumentNullException.ThrowIfNull(stored);
        // Throws on duplicate row ids, so the current rows must have distinct ids.
        var existing = current.ToDictionary(row => row.Id);
        var next = new List<TRow>();
        using (_gate.EnterScope())
        {
            foreach (var entry in stored)
            {
                if (existing.TryGetValue(_idOf(entry), out var row))
                {
                    // A failed row keeps its input, and a saving row is not reloaded, so a load
                    // from before the save completes cannot overwrite what the user typed.
                    if (!row.Refused && !_saving.ContainsKey(row.Id))
                    {
                        row.LoadFrom(entry);
                    }

                    next.Add(row);
                }
                else
                {
                    // Rows whose entity no longer appears in stored are simply not carried over,
                    // and the list follows the order of stored.
                    next.Add(_create(entry));
                }
            }
        }

        return next;
    }

    private void Saved(Guid id)
    {
        using var gate = _gate.EnterScope();
        // Decrements while more saves remain; the last one removes the id, so ContainsKey means
        // "still saving".
        if (_saving.TryGetValue(id, out var pending) && pending > 1)
        {
            _saving[id] = pending - 1;
        }
        else
        {
            _saving.Remove(id);
        }
    }

    private sealed class SaveScope(AutosavedRows<TRow, TEntry> owner, Guid id) : IDisposable
    {
        private AutosavedRows<TRow, TEntry>? _owner = owner;

        public void Dispose() =>
            System.Threading.Interlocked.Exchange(ref _owner, null)?.Saved(id);
    }
}
