namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>One part of a dotted database name, with whether it was written quoted.</summary>
public readonly record struct DatabaseNamePart(string Text, bool IsQuoted);
