namespace Lab.Desktop.Domain.Components.Communication.Abstractions;

/// <summary>
///     One server tag replacement carried with a broker apply (U01).
/// </summary>
/// <remarks>
///     A record, not a tuple, so the two key fields the station identifies a replaced tag by — its guaranteed-unique
///     device-register key (07 §A.1, obligation 3) — cannot be silently swapped or one-sided by omission.
/// </remarks>
public sealed record TagReplacement(
    string OldTagKey, string OldAlias, string NewTagKey, string NewAlias,
    Guid? OldTagId = null, Guid? NewTagId = null);
