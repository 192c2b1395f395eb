namespace Lab.Desktop.Application.EdgeRuntime.PublicEquipment;

/// <summary>
/// The outcome of a command call, with the answer if there was one and the cause if it did
/// not succeed.
/// </summary>
public readonly record struct PublicCommandResult(
    PublicCommandStatus Status,
    string? Answer = null,
    string? Cause = null)
{
    /// <summary>
    /// Whether the status is <see cref="PublicCommandStatus.Issued"/>.
    /// </summary>
    public bool Issued => Status == PublicCommandStatus.Issued;
}
