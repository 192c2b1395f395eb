using System;

namespace Lab.Desktop.Domain.Features.Configuration;

/// <summary>
/// A configuration change refused while a Unit is running.
/// </summary>
public sealed class EngineeringLockedException : InvalidOperationException
{
    /// <summary>
    /// The message a parameterless throw shows, and the sentence callers can compare against.
    /// </summary>
    public const string DefaultMessage = "Configuration is locked while a Unit is running.";

    public EngineeringLockedException() : base(DefaultMessage)
    {
    }

    /// <summary>
    /// No check on the message here, unlike StationReadOnlyException, so any text, including empty,
    /// is accepted.
    /// </summary>
    public EngineeringLockedException(string message) : base(message)
    {
    }
}
