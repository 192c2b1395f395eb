using System.Collections.Generic;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.EdgeRuntime.Common;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

// Keeps one controller tag per address for the delegate's lifetime, instead of opening
// and closing one around every operation.
//
// The cache tracks, per tag, how many operations are on it right now. An operation that
// starts while one is still open reuses it instead of opening another, and the last one to
// return is the one allowed to close it, so a close can never take a tag out from under an
// operation that is holding it. An operation that faults hands the tag back too, but it is
// closed rather than held, and the next reading opens a fresh one.
//
// The factory is injected rather than defaulted so this holds no library reference.
internal sealed class RockwellTagCache
{
    private readonly Func<RockwellRoute, string, IRockwellTag> _tagFactory;
    private readonly object _gate = new();
    /// <summary>
    /// Keys compare ordinally, so two spellings differing only in case open two separate tags.
    /// </summary>
    private readonly Dictionary<string, IRockwellTag> _open = new(StringComparer.Ordinal);
    /// <summary>
    /// Holder count per name; a name is absent here exactly when no operation is using it.
    /// </summary>
    private readonly Dictionary<string, int> _onTheWire = new(StringComparer.Ordinal);

    // Tags whose last user is still on the wire; closed by whoever brings the count to zero.
    private readonly List<IRockwellTag> _closeOnReturn = new();

    // Holder count per tag object, so a tag is closed only once its own last holder returns.
    private readonly Dictionary<IRockwellTag, int> _tagHolders = new(ReferenceEqualityComparer.Instance);

    public RockwellTagCache(Func<RockwellRoute, string, IRockwellTag> tagFactory) => _tagFactory = tagFactory;

    // Runs an operation on the tag, opening it first if nothing holds it, and leaves it open
    // afterwards unless the operation faults.
    public async Task<T> UseAsync<T>(RockwellRoute route, string name, Func<IRockwellTag, Task<T>> operation)
    {
        var tag = Borrow(route, name);
        var faulted = false;
        try
        {
            // The tag is shared with every concurrent operation on the same name, so an operation
            // must not dispose it itself.
            return await operation(tag).ConfigureAwait(false);
        }
        catch
        {
            faulted = true;
            throw;
        }
        finally
        {
            // Runs on success and failure alike, so the holder count always falls back by one.
            Return(name, tag, faulted);
        }
    }

    /// <summary>
    /// The non-generic overload reuses the generic path so both share the same borrow and return
    /// rules.
    /// </summary>
    public Task UseAsync(RockwellRoute route, string name, Func<IRockwellTag, Task> operation) =>
        UseAsync<object?>(route, name, async tag =>
        {
            await operation(tag).ConfigureAwait(false);
            return null;
        });

    // Closes every tag no operation is holding. A tag still on the wire closes when its last
    // operation returns.
    public void CloseAll()
    {
        var toClose = new List<IRockwellTag>();
        lock (_gate)
        {
            foreach (var entry in _open)
            {
                if (_onTheWire.ContainsKey(entry.Key))
                {
                    _closeOnReturn.Add(entry.Value);
                }
                else
                {
                    toClose.Add(entry.Value);
                }
            }

            // Clearing here means the next borrow of any name opens a fresh tag, even while an old
            // one waits in the close-on-return list.
            _open.Clear();
        }

        // Disposal runs outside the lock so a slow or throwing close never blocks other borrows.
        foreach (var tag in toClose)
        {
            Close(tag);
        }
    }

    private IRockwellTag Borrow(RockwellRoute route, string name)
    {
        lock (_gate)
        {
            if (!_open.TryGetValue(name, out var tag))
            {
                tag = _tagFactory(route, name);
                _open[name] = tag;
                AppLog.For(LogSource.Connector).Debug(
                    "Opened the controller tag {ControllerTag} on {Endpoint}; it stays open until the device disconnects",
                    name, route.Gateway);
            }

            // Counted under the same lock as the lookup, so a concurrent CloseAll cannot close the
            // tag between finding and counting it.
            _onTheWire[name] = _onTheWire.TryGetValue(name, out var holders) ? holders + 1 : 1;
            _tagHolders[tag] = _tagHolders.TryGetValue(tag, out var tagHolders) ? tagHolders + 1 : 1;
            return tag;
        }
    }

    private void Return(string name, IRockwellTag tag, bool faulted)
    {
        bool closeNow;
        lock (_gate)
        {
            if (_onTheWire.TryGetValue(name, out var holders))
            {
                // A count at or below one means this was the last holder, so the entry goes rather
                // than dropping to zero.
                if (holders <= 1)
                {
                    _onTheWire.Remove(name);
                }
                else
                {
                    _onTheWire[name] = holders - 1;
                }
            }

            var lastOnTag = true;
            if (_tagHolders.TryGetValue(tag, out var tagHolders) && tagHolders > 1)
            {
                _tagHolders[tag] = tagHolders - 1;
                lastOnTag = false;
            }
            else
            {
                _tagHolders.Remove(tag);
            }

            // A tag parked by CloseAll is closed here by the last operation to return it.
            closeNow = lastOnTag && TakeFromCloseOnReturn(tag);

            // A tag that faulted is not kept open for a later read to borrow: unless another
            // operation is still on the wire with it, this one closes it.
            if (!closeNow && faulted && _open.TryGetValue(name, out var held) && ReferenceEquals(held, tag))
            {
                _open.Remove(name);
                if (lastOnTag)
                {
                    closeNow = true;
                }
                else
                {
                    _closeOnReturn.Add(tag);
                }
                AppLog.For(LogSource.Connector).Debug(
                    "Released the controller tag {ControllerTag} after a failed operation; the next reading opens it again", name);
            }
        }

        if (closeNow)
        {
            Close(tag);
        }
    }

    private bool TakeFromCloseOnReturn(IRockwellTag tag)
    {
        for (var i = 0; i < _closeOnReturn.Count; i++)
        {
            if (ReferenceEquals(_closeOnReturn[i], tag))
            {
                _closeOnReturn.RemoveAt(i);
                return true;
            }
        }

        return false;
    }

    private static void Close(IRockwellTag tag)
    {
        try
        {
            // A failing dispose is logged and swallowed so closing one tag never stops the rest
            // from closing.
            tag.Dispose();
        }
        catch (Exception ex)
        {
            AppLog.For(LogSource.Connector).Warning(ex, "Closing a Rockwell controller tag failed: {Reason:l}", DriverFailureReason.Of(ex));
        }
    }
}
