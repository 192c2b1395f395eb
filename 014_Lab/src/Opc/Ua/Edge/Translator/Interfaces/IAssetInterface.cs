using Lab.Desktop.Domain.Components.Communication.Definitions;

namespace Opc.Ua.Edge.Translator.Interfaces;

#region Asset Reading Class

public readonly record struct AssetReading(object? Value, DateTime? SourceTimestamp = null);

/// <summary>
/// StillWaiting and ConnectionLost are separate flags; each is false unless given.
/// </summary>
public sealed record AssetReadRefusal(string Cause, bool StillWaiting = false, bool ConnectionLost = false);

#endregion

#region Asset Write Class

/// <summary>
/// What an asset said of a value offered to it — the acceptance or the cause of a refusal, with the structured
/// cause where one was given. <see cref="Delivered"/> is the shared acceptance.
/// </summary>
public readonly record struct AssetWriteAnswer(
    bool Accepted,
    string? Refusal,
    WriteRefusal? CodedRefusal = null)
{
    /// <summary>
    /// One shared instance stands for every acceptance.
    /// </summary>
    public static AssetWriteAnswer Delivered { get; } = new(true, null);

    /// <summary>
    /// A write that went out but that the equipment did not confirm landed on the one point the tag names, so it is
    /// not counted as delivered.
    /// </summary>
    public static AssetWriteAnswer Unconfirmed { get; } =
        new(false, "The equipment took the write but did not confirm that it reached the point.");

    /// <summary>
    /// The refusal text and the structured cause are each optional.
    /// </summary>
    public static AssetWriteAnswer Refused(string? refusal = null, WriteRefusal? coded = null) =>
        new(false, refusal, coded);
}

#endregion

#region Asset Action Class

public sealed record AssetActionAnswer(string Result, IList<object?> Outputs);

#endregion
