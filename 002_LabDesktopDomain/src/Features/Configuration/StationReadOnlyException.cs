using System;

namespace Lab.Desktop.Domain.Features.Configuration;

/// <summary>
/// A write refused because the repository was sealed after the station stopped.
/// </summary>
public sealed class StationReadOnlyException : InvalidOperationException
{
    /// <summary>
    /// With the parameterless constructor Reason stays null; only the message carries this text.
    /// </summary>
    public const string DefaultMessage = "Runtime stopped";

    public StationReadOnlyException() : base(DefaultMessage)
    {
    }

    public StationReadOnlyException(string reason) : base(reason)
    {
        // Runs after the base constructor, so a blank reason throws before Reason is set.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        Reason = reason;
    }

    public string Reason { get; }
}
