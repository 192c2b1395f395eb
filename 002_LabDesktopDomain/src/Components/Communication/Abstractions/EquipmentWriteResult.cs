using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Abstractions
{
    /// <summary>
    /// Outcome of a write attempt the router observed. Typed because a caller must be able to tell a
    /// device-not-due refusal (devices not due keeps their last-good value) from a delivery failure,
    /// without parsing a string.
    /// </summary>
    public sealed record EquipmentWriteResult(
        EquipmentWriteStatus Status,
        string?              Reason = null,
        WriteRefusal?        CodedRefusal = null)
    {
        /// <summary>Single place that decides what counts as a delivered write.</summary>
        public bool Written => Status == EquipmentWriteStatus.Delivered;

        /// <summary>
        /// One shared instance is enough because a record has value equality; Reason and
        /// CodedRefusal stay null, so Written is true only through Status.
        /// </summary>
        public static EquipmentWriteResult Delivered { get; } = new(EquipmentWriteStatus.Delivered);
    }
}
