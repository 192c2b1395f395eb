using System.Diagnostics.CodeAnalysis;
using Lab.Desktop.Application.EdgeRuntime.Common;
using Lab.Desktop.Domain.Components.Communication.Definitions;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// A BACnet write turned away by the device itself, carrying the refusal
/// the device's answer named.
/// </summary>
internal sealed class BacnetWriteRefusalException : NotSupportedException
{
    /// <summary>
    /// The write turned away by the device's own answer, carrying the
    /// coded refusal (<see cref="ThrownWriteRefusal"/>).
    /// </summary>
    public BacnetWriteRefusalException(string message, WriteRefusal coded)
        : base(message)
        => ThrownWriteRefusal.Carrying(this, coded);

    /// <summary>As above, caught from the device client.</summary>
    public BacnetWriteRefusalException(
        string message,
        WriteRefusal coded,
        Exception innerException)
        : base(message, innerException)
        => ThrownWriteRefusal.Carrying(this, coded);

    /// <summary>
    /// The refusal this failure carries, if it names one.
    /// </summary>
    /// <remarks>
    /// The device's answer is read from the failure the device client
    /// raised; when it names a refusal, that name becomes the message and
    /// the coded refusal, and the failure is kept as the inner exception.
    /// </remarks>
    internal static bool TryFromDeviceAnswer(
        Exception failure,
        [NotNullWhen(true)] out BacnetWriteRefusalException? refusal)
    {
        ArgumentNullException.ThrowIfNull(failure);
        // The out value stays null whenever false is returned.
        refusal = null;
        // Only a failure whose device answer names a refusal becomes a refusal; any other failure
        // is left for the caller.
        if (!BacnetDeviceAnswer.TryRead(failure, out string? name))
        {
            return false;
        }

        // The named refusal fills both the message and the code, and the original failure is kept
        // as the inner exception.
        refusal = new BacnetWriteRefusalException(
            $"The BACnet device refused the write ({name}).",
            WriteRefusal.Code(BacnetDeviceAnswer.Code(name)),
            failure);
        return true;
    }
}
