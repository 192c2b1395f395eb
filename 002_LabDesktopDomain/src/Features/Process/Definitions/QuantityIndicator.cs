using System.Diagnostics.CodeAnalysis;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Definitions
{
    /// <summary>
    /// An operator-facing indicator value of a Process Model: a named quantity that one or more Procedures of the
    /// same Model provide. Which Procedures provide it is what <see cref="QuantityIndicatorSource"/> describes.
    /// </summary>
    public sealed class QuantityIndicator
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="QuantityIndicator"/> class with a new identifier.
        /// </summary>
        public QuantityIndicator() { }

        /// <summary>
        /// Initializes a new detached indicator for an in-memory working copy.
        /// </summary>
        [SetsRequiredMembers]
        public QuantityIndicator(QuantityIndicator source)
        {
            // Only Name and Order are copied; UnitId, ModelId and Sources are left for the caller
            // to set.
            ArgumentNullException.ThrowIfNull(source);

            Name = source.Name;
            Order = source.Order;
        }

        public Guid Id { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Unlike the other definitions, the owning model is optional here.
        /// </summary>
        public Guid? ModelId { get; set; }
        public ProcessModel? Model { get; set; }
        public Guid? UnitId { get; set; }
        public Unit? Unit { get; set; }
        public required string Name { get; set; }
        public int Order { get; set; }
        public ICollection<QuantityIndicatorSource> Sources { get; set; } = [];
    }

    /// <summary>
    /// One Procedure's claim on the quantity that <see cref="QuantityIndicator"/> names.
    /// </summary>
    public sealed class QuantityIndicatorSource
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid IndicatorId { get; set; }
        public QuantityIndicator? Indicator { get; set; }
        /// <summary>
        /// Only the procedure's id is held; there is no navigation property to the procedure.
        /// </summary>
        public Guid ProcedureId { get; set; }
    }
}
