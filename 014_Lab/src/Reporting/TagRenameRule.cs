namespace Reporting;

/// <summary>One address rename: references to <see cref="OldAddress"/> are rewritten to <see cref="NewAddress"/>.</summary>
public sealed record TagRenameRule(string OldAddress, string NewAddress);
