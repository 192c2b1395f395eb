namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>Why a FINS address is not one the controller can be asked for: <c>None</c> when it is.</summary>
public enum OmronFinsAddressFault
{
    /// <summary>
    /// None is the default, so an unset fault means the address is usable.
    /// </summary>
    None,
    Shape,
    WordOutOfRange,
    BitOutOfRange,
    BankOutOfRange
}
