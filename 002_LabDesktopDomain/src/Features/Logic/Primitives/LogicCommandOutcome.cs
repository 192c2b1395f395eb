namespace Lab.Desktop.Domain.Features.Logic.Primitives;

/// <summary>
/// The coded result of a valued command.
/// <c>Issued == true</c> means the command was issued. A command that did not issue
/// did not run; <see cref="Cause"/> says why.
/// </summary>
public readonly record struct LogicCommandOutcome(
    LogicCommandStatus Status,
    string? Answer = null,
    string? Cause = null)
{
    /// <summary>True exactly when the command was issued.</summary>
    public bool Issued => Status == LogicCommandStatus.Issued;
}
