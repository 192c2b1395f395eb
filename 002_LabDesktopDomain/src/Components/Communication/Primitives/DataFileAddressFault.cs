namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>Why a data-file address is not one it can read or write: <c>None</c> when it is.</summary>
public enum DataFileAddressFault
{
    /// <summary>
    /// None is the first member, so a value left at its default reads as no fault.
    /// </summary>
    None,
    Shape,
    MemberRequired,
    BitOutOfRange,
    OctalIo
}
