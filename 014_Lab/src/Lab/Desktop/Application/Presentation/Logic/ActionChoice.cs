namespace Lab.Desktop.Application.Presentation.Logic;

/// <summary>
///     One movement action of the picked asset, for the action test.
/// </summary>
public sealed record ActionChoice(Guid Id, string Name);
