namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>The shapes one sequence format part can take.</summary>
public enum MetadataSequencePartKind
{
    /// <summary>
    /// FixedText is printed exactly as written.
    /// </summary>
    FixedText,

    /// <summary>Start time's year at run start, rendered at this part's own digit count.</summary>
    Year,

    /// <summary>Zero-padded to two digits.</summary>
    Month,

    /// <summary>Zero-padded to two digits.</summary>
    Day,

    /// <summary>Padded to at least this part's own digit count; wider values print at natural width.</summary>
    Counter,

    /// <summary>The run's unit identification code; refuses render without one.</summary>
    UnitCode,

    /// <summary>The run's procedure identification code; refuses render without one.</summary>
    ProcedureCode,
}
