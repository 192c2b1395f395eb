using System;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using System.Collections.Concurrent;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>Which tags have already made their one log line about a held-back read.</summary>
    internal sealed class S7ReadRefusals
    {
        /// <summary>What each tag was last told to wait for, at which address, and the explanation for it.</summary>
        readonly ConcurrentDictionary<string, (string Address, string Cause, AssetReadRefusal Explanation)> _held = new(StringComparer.Ordinal);

        /// <summary>Returns <c>true</c> if the line for a held-back read of <paramref name="tag"/> is still to be said.</summary>
        public bool Hold(AssetTag tag, string cause)
        {
            // A missing address is kept as empty text, so a tag with no address and one with an
            // empty address count as the same place.
            var address = tag.Address ?? string.Empty;
            if (
                _held.TryGetValue(tag.Name, out var previous)
                && string.Equals(previous.Address, address, StringComparison.Ordinal)
                && string.Equals(previous.Cause, cause, StringComparison.Ordinal)
            )
            {
                // Same tag, address and cause as last time: the line was already said, so stay
                // quiet.
                return false;
            }

            // A new cause or a moved address replaces the entry, so the line is said once more for
            // the new situation.
            _held[tag.Name] = (address, cause, new AssetReadRefusal(cause, false, false));
            return true;
        }

        /// <summary>
        /// What the driver knows about why it is not reading <paramref name="tag"/>, or <c>null</c> when it
        /// has nothing to hold it back.
        /// </summary>
        public AssetReadRefusal? Explain(AssetTag tag)
        {
            // An entry recorded under a different address no longer applies, so a re-addressed tag
            // gets null until it is held again.
            return tag is not null
                && _held.TryGetValue(tag.Name, out var held)
                && string.Equals(held.Address, tag.Address ?? string.Empty, StringComparison.Ordinal)
                    ? held.Explanation
                    : null;
        }

        /// <summary>
        /// Take <paramref name="tag"/> off the record of reads being held back.
        /// </summary>
        public void Forget(AssetTag tag)
        {
            // Clearing the entry lets the next hold of this tag log again, even with the same
            // cause.
            _held.TryRemove(tag.Name, out _);
        }
    }
}
