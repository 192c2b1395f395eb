namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// The dataset a sequential counter advances, chosen per counter.
/// </summary>
public enum MetadataCounterScope
{
    /// <summary>
    /// ProcedureUnit counts per procedure and unit pair.
    /// </summary>
    Model,
    Unit,
    Procedure,
    ProcedureUnit,
}
