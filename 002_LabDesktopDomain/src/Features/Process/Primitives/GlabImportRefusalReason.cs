namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// Why a .glab run export was refused wholesale.
/// </summary>
public enum GlabImportRefusalReason
{
    /// <summary>
    /// Any of these refuses the whole file; nothing is imported partly.
    /// </summary>
    FileEmptyOrUnreadable,
    NotARunFile,

    /// <summary>Its format version or record types are not understood by this station.</summary>
    NewerOrIncompatibleVersion,

    RunFileUnreadable,
}
