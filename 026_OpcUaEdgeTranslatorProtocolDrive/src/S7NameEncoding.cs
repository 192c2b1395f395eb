using Lab.Desktop.Domain.Components.Communication.Definitions;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

#region S7NameEncoding - internal

/// <summary>
/// What encoding a caller's value into one named variable's wire type yielded: either a
/// <see cref="S7CommPlusDriver.PValue"/> to send, or a refusal with its cause and code.
/// </summary>
/// <param name="Value">The driver value to write; <see langword="null"/> when refused.</param>
/// <param name="Cause">The refusal cause; <see langword="null"/> when the encoding succeeded.</param>
/// <param name="Coded">The refusal code; <see langword="null"/> when the encoding succeeded.</param>
internal readonly record struct S7NameEncoding(S7CommPlusDriver.PValue? Value, string? Cause, WriteRefusal? Coded)
{
    /// <summary>An encoding that succeeded, for the given driver value.</summary>
    public static S7NameEncoding Sending(S7CommPlusDriver.PValue value) => new(value, null, null);

    /// <summary>A refusal, naming its cause.</summary>
    public static S7NameEncoding Refused(string cause, WriteRefusal coded) => new(null, cause, coded);
}
#endregion S7NameEncoding - internal
