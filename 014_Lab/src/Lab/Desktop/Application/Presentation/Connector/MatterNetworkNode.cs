using System;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Presentation.Connector
{
    /// <summary>
    /// The form's working copy of a network.
    /// <para>
    /// This type always holds a real value (possibly empty) and only becomes an Entity through
    /// <see cref="ToDomain"/>, carrying only the credential that applies to its kind.
    /// </para>
    /// </summary>
    public sealed class MatterNetworkNode
    {
        /// <summary>
        /// The last saved state, kept apart from the editable properties; set in the constructor
        /// through ResetFrom.
        /// </summary>
        private MatterNetwork _stored;

        public string Name { get; set; } = string.Empty;

        public string WiFiPassword { get; set; } = string.Empty;

        public string ThreadOperationalDataset { get; set; } = string.Empty;

        /// <summary>
        /// Built from a network already in the catalogue.
        /// </summary>
        public MatterNetworkNode(MatterNetwork network)
        {
            ArgumentNullException.ThrowIfNull(network);
            Id = network.Id;
            Kind = network.Kind;
            ResetFrom(network);
        }

        /// <summary>The catalogue key this edits. Never changes - editing is in place.</summary>
        public Guid Id { get; }

        /// <summary>
        /// Fixed for the life of this node.
        /// </summary>
        public MatterNetworkKind Kind { get; }

        /// <summary>True when this is a Wi-Fi network, so the form shows the password and not a dataset.</summary>
        public bool IsWiFi => Kind == MatterNetworkKind.WiFi;

        /// <summary>True for a Thread network.</summary>
        public bool IsThread => Kind == MatterNetworkKind.Thread;

        /// <summary>
        /// The refusal the last Save got; cleared whenever stored values are taken in.
        /// </summary>
        public MatterNetworkRefusal? Refusal { get; internal set; }

        /// <summary>The name as the catalogue has it, not as the form is typing it.</summary>
        public string StoredName => _stored.Name;

        /// <summary>
        /// Why the stored entry cannot be used, <c>null</c> when it can.
        /// </summary>
        public MatterNetworkRefusal? Missing => _stored.CheckUsable();

        /// <summary>
        /// True when the stored entry can be used for pairing.
        /// </summary>
        public bool IsUsableForPairing => Missing is null;

        /// <summary>
        /// A detached copy of the stored entry, so it carries what was last stored rather than the text
        /// being typed.
        /// </summary>
        public MatterNetwork ToPairingNetwork() => _stored.CreateDetachedCopy();

        /// <summary>
        /// The edited values as an entity, not normalised. Only the credential that applies to the
        /// kind is carried.
        /// </summary>
        internal MatterNetwork ToDomain() => new()
        {
            Id = Id,
            Kind = Kind,
            Name = Name,
            WiFiPassword = IsWiFi ? WiFiPassword : null,
            ThreadOperationalDataset = IsThread ? ThreadOperationalDataset : null,
        };

        /// <summary>
        /// Takes a saved entry, normalised, as the stored one. A credential the stored entry held as
        /// empty stays empty rather than becoming absent.
        /// </summary>
        internal void AcceptStored(MatterNetwork saved)
        {
            ArgumentNullException.ThrowIfNull(saved);
            // The incoming entry is copied before it is normalised, so the caller's instance is
            // left unchanged.
            var detached = saved.CreateDetachedCopy();
            detached.Normalize();
            // If normalising turns an empty credential into null while the stored copy held it as
            // empty, it is put back to empty, so an empty value stays empty across a save.
            if (detached.Kind == MatterNetworkKind.WiFi
                && _stored.WiFiPassword is { Length: 0 }
                && detached.WiFiPassword is null) detached.WiFiPassword = string.Empty;
            if (detached.Kind == MatterNetworkKind.Thread
                && _stored.ThreadOperationalDataset is { Length: 0 }
                && detached.ThreadOperationalDataset is null) detached.ThreadOperationalDataset = string.Empty;
            // Only the stored copy changes; the working values the form shows are left as typed.
            _stored = detached;
            Refusal = null;
        }

        /// <summary>
        /// Takes a stored entry as both the stored copy and the working values.
        /// </summary>
        internal void ResetFrom(MatterNetwork stored)
        {
            ArgumentNullException.ThrowIfNull(stored);
            // Copied so that later edits to the caller's entry do not reach the stored copy.
            _stored = stored.CreateDetachedCopy();
            Name = stored.Name;
            // A missing credential shows as empty text, so the form never binds to null.
            WiFiPassword = stored.WiFiPassword ?? string.Empty;
            ThreadOperationalDataset = stored.ThreadOperationalDataset ?? string.Empty;
            Refusal = null;
        }
    }
}
