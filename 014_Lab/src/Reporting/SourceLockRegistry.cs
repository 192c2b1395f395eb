using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Microsoft.Extensions.Localization;

namespace Reporting;

/// <summary>
/// Guards logic sources written by more than one controller, for example a pump written
/// both by a timer and by a runtime script. Owners acquire sources, an authored interlock
/// block restricts a source to its authorized owners, and every external write runs under
/// the source's own write lock so two writers never interleave against the same point.
/// </summary>
internal sealed class SourceLockRegistry : ISourceLockRegistry
{
    private readonly IStringLocalizer<LogicStrings> _localizer;
    private readonly object _gate = new();

    /// <summary>Sources currently held, mapped to the lock owner's id and its label — the
    /// label is what the conflict message names.</summary>
    private readonly Dictionary<object, (Guid Owner, string Label)> _holders = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Every source held by each owner, in acquisition order. <see cref="Release"/> walks
    /// this instead of scanning <see cref="_holders"/> (which has no index by owner), so
    /// releasing an owner only scales with what that one owner actually holds.
    /// </summary>
    private readonly Dictionary<Guid, List<object>> _ownerSources = new();

    /// <summary>
    /// The authored interlock-block table (snapshot of <see cref="SourceWriteBlock"/> by
    /// source). Republished as a whole (reference swap) by <see cref="ReplaceInterlockBlocks"/>.
    /// </summary>
    private Dictionary<object, (string Label, HashSet<Guid> AuthorizedOwners)> _interlockBlocks = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Per-source write locks, present only while at least one write of the source is
    /// waiting or running; the counter tracks those writes and the entry is removed when
    /// it drops back to zero.
    /// </summary>
    private readonly Dictionary<object, LockCounter> _writeLocks = new(ReferenceEqualityComparer.Instance);

    public SourceLockRegistry(IStringLocalizer<LogicStrings> localizer) => _localizer = localizer;

    /// <summary>
    /// Takes each source for <paramref name="owner"/>, throwing if another owner currently
    /// holds any of them (nothing is taken then). A source newly taken waits for writes
    /// already in flight on it before this call returns.
    /// </summary>
    public void Acquire(Guid owner, string ownerLabel, IReadOnlyCollection<object> sources)
    {
        // Write locks are collected under the gate and waited on only after it is released.
        List<LockCounter> newlyVisible = [];

        lock (_gate)
        {
            // Verify every source is free (or already ours) before claiming any of them,
            // so a throw never leaves this owner holding only part of the set.
            foreach (object source in sources)
            {
                // A source the same owner already holds passes, so acquiring a set again, or a set
                // that overlaps it, succeeds.
                if (_holders.TryGetValue(source, out var holder) && holder.Owner != owner)
                {
                    throw new InvalidOperationException(_localizer["Source_Locked", holder.Label]);
                }
            }

            if (!_ownerSources.TryGetValue(owner, out var ownedSources))
            {
                ownedSources = [];
                _ownerSources[owner] = ownedSources;
            }

            foreach (object source in sources)
            {
                // Only a source that had no holder before can have writes in flight that were
                // allowed without this owner's lock, so only those are waited on.
                bool firstVisible = !_holders.ContainsKey(source);
                _holders[source] = (owner, ownerLabel);

                // Reference comparison matches the registry's other tables; a repeated acquire
                // does not add the source twice, so Release visits it once.
                if (!ownedSources.Contains(source, ReferenceEqualityComparer.Instance))
                {
                    ownedSources.Add(source);
                }

                // A write lock exists only while a write is waiting or running, so finding one
                // here means the new holder must wait for it.
                if (firstVisible && _writeLocks.TryGetValue(source, out LockCounter? writeLock))
                {
                    newlyVisible.Add(writeLock);
                }
            }
        }

        // The registry lock is not held while waiting: a writer inside the write lock
        // takes the registry lock itself before it can finish.
        WaitForWriters(newlyVisible);
    }

    /// <summary>
    /// Replaces <see cref="_interlockBlocks"/> with <paramref name="blocks"/>, publishing a
    /// new dictionary rather than mutating in place. A source that becomes blocked, or
    /// whose authorized owners are no longer all kept, waits for writes already in flight
    /// on it before this call returns.
    /// </summary>
    public void ReplaceInterlockBlocks(IReadOnlyCollection<SourceWriteBlock> blocks)
    {
        ArgumentNullException.ThrowIfNull(blocks);

        var table = new Dictionary<object, (string Label, HashSet<Guid> AuthorizedOwners)>(ReferenceEqualityComparer.Instance);

        foreach (SourceWriteBlock block in blocks)
        {
            ArgumentNullException.ThrowIfNull(block);
            ArgumentNullException.ThrowIfNull(block.Source);

            // The label is what a blocked writer is told, so a blank one is rejected; it is
            // trimmed when stored.
            if (string.IsNullOrWhiteSpace(block.Label))
            {
                throw new ArgumentException("An interlock source block needs a label.", nameof(blocks));
            }

            ArgumentNullException.ThrowIfNull(block.AuthorizedOwnerIds);

            var authorizedOwners = new HashSet<Guid>();
            foreach (Guid id in block.AuthorizedOwnerIds)
            {
                authorizedOwners.Add(id);
            }

            // Sources are matched by reference, so two distinct objects that compare equal are
            // still separate entries.
            if (!table.TryAdd(block.Source, (block.Label.Trim(), authorizedOwners)))
            {
                throw new ArgumentException("A source may appear only once in an interlock block snapshot.", nameof(blocks));
            }
        }

        // The new table is fully built and validated before the gate is taken, so a throw leaves
        // the previous table in place.
        List<LockCounter> revoked = [];

        lock (_gate)
        {
            foreach (KeyValuePair<object, (string Label, HashSet<Guid> AuthorizedOwners)> entry in table)
            {
                (object source, (string _, HashSet<Guid> authorizedOwners)) = entry;

                // A write needs waiting for when its source is newly blocked, or when an owner
                // that was authorized before has lost that right; only widening an existing block
                // skips the wait. Sources dropped from the table lift their block and are not
                // waited on.
                if ((!_interlockBlocks.TryGetValue(source, out var previous)
                        || !previous.AuthorizedOwners.IsSubsetOf(authorizedOwners))
                    && _writeLocks.TryGetValue(source, out LockCounter? writeLock))
                {
                    revoked.Add(writeLock);
                }
            }

            _interlockBlocks = table;
        }

        // Called outside the gate for the same reason as in Acquire.
        WaitForWriters(revoked);
    }

    /// <summary>
    /// Releases every source currently held by <paramref name="owner"/>. Safe to call
    /// for an owner that holds nothing (a no-op).
    /// </summary>
    public void Release(Guid owner)
    {
        lock (_gate)
        {
            if (!_ownerSources.Remove(owner, out List<object>? owned))
            {
                return;
            }

            // Another owner may have taken a source since; its record must be left alone.
            foreach (object source in owned)
            {
                // Only clear when we are still recorded as the holder, so a release never
                // clobbers a different holder.
                if (_holders.TryGetValue(source, out (Guid Owner, string Label) holder) && holder.Owner == owner)
                {
                    _holders.Remove(source);
                }
            }
        }
    }

    /// <summary>
    /// Runs one external write of <paramref name="source"/> under the source's write lock,
    /// so a second controller's write of the same source waits for the first to finish.
    /// Returns <c>false</c> without invoking <paramref name="write"/> when the source is
    /// blocked or held by a different owner (named in <paramref name="holder"/>);
    /// otherwise returns the result of <paramref name="write"/>.
    /// </summary>
    public bool TryExecuteWrite(object source, Guid? self, Func<bool> write, out string? holder)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(write);

        LockCounter writeLock;

        lock (_gate)
        {
            // The counter is raised under the gate before the write lock is taken, so Acquire and
            // ReplaceInterlockBlocks can see a writer that is only waiting.
            if (!_writeLocks.TryGetValue(source, out LockCounter? lockBox))
            {
                lockBox = new LockCounter();
                _writeLocks[source] = lockBox;
            }

            lockBox.Count++;
            writeLock = lockBox;
        }

        try
        {
            // The holder is resolved inside the write lock, so a block or acquire that completed
            // while this write waited is honoured.
            lock (writeLock)
            {
                // Gate order is always write lock then gate, never the reverse; waiters release
                // the gate first, which keeps this free of deadlock.
                lock (_gate)
                {
                    holder = ResolveWriteHolder(source, self);
                }

                // write is not called when a holder is found; its own result decides the return
                // value otherwise.
                return holder is null && write();
            }
        }
        finally
        {
            lock (_gate)
            {
                // The last writer removes the entry, so an idle source leaves no lock behind and
                // the next write creates a fresh one.
                if (--writeLock.Count == 0)
                {
                    _writeLocks.Remove(source);
                }
            }
        }
    }

    /// <summary>Resolves the current holder label of <paramref name="source"/> without waiting.</summary>
    public string? Holder(object source, Guid? self)
    {
        lock (_gate) return ResolveWriteHolder(source, self);
    }

    /// <summary>
    /// Resolves who blocks a write of <paramref name="source"/> by <paramref name="self"/>,
    /// or null when nobody does. Called under <see cref="_gate"/>.
    /// </summary>
    private string? ResolveWriteHolder(object source, Guid? self)
    {
        // An authored interlock block takes precedence over an owner-held lock of the
        // same source: it closes the source to everyone outside its authorized owners.
        if (_interlockBlocks.TryGetValue(source, out var block) && (self is null || !block.AuthorizedOwners.Contains(self.Value)))
        {
            return block.Label;
        }

        if (_holders.TryGetValue(source, out var holder) && (self is null || holder.Owner != self.Value))
        {
            return holder.Label;
        }

        return null;
    }

    /// <summary>Waits until no write is running under any of <paramref name="writeLocks"/>.</summary>
    private static void WaitForWriters(List<LockCounter> writeLocks)
    {
        // Entering and leaving the monitor returns once the write running under it has finished;
        // writes that start later resolve the holder against the new state.
        foreach (LockCounter writeLock in writeLocks)
        {
            Monitor.Enter(writeLock);
            Monitor.Exit(writeLock);
        }
    }

    private sealed class LockCounter
    {
        public int Count;
    }
}
