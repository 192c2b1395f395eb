using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// Everything needed to keep a file device visually consistent with its mode.
/// Computed by application code from the endpoint address, then projected into
/// view state. No presentation or persistence concerns belong here.
/// </summary>
/// <param name="FileInUse">The watched inbox location, or the resolved path of a
/// session-written file; empty when no folder resolves yet.</param>
/// <param name="Exists">Entries exist right now.</param>
/// <param name="NameWrittenAtRunTime">The name is assembled per message from a
/// tag and the configured datetime format.</param>
/// <param name="Encoding">Written serialization; an <c>inbox</c> device never
/// writes.</param>
/// <param name="Separator">Delimited fields only.</param>
/// <param name="Decimal">Delimited fields only.</param>
/// <param name="LineEnd">Writing only — <see langword="null"/> for inbox
/// devices, whose messages are never written.</param>
/// <param name="InboxWaiting">How many files currently await collection; greater
/// than 0 only for an <c>inbox</c> device.</param>
public sealed record FileDeviceStatus(
    string FileInUse,
    bool Exists,
    bool NameWrittenAtRunTime,
    string? Encoding,
    FileFieldSeparator? Separator,
    FileDecimalSeparator? Decimal,
    FileLineEnd? LineEnd,
    int InboxWaiting);
