using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Abstractions;

/// <summary>
///     A device's driver prerequisite: a driver kind whose transport needs an external component beyond the station —
///     a service, a daemon, or a native library. Surfaced from two useful moments only: when saving a device, before
///     the driver stands it up, and as a clickable passive sign on the page. Never blocks the save or polls.
/// </summary>
public interface IDriverPrerequisiteService
{
    /// <summary>
    ///     The known verdict for the kind, synchronously, with no side effect (D16): <see langword="false" /> — a probe
    ///     refused this machine earlier this launch; no prerequisite; and unchecked kinds never look, <c>04</c> §3.2;
    ///     just checked pass, or a check in flight. <see langword="true" /> — installed. Consumed by the add dialog's
    ///     sign timing (<c>04</c> §3.2 / D2).
    /// </summary>
    bool? IsInstalled(DriverKind kind);

    /// <summary>
    ///     The deliberate look (D16): <paramref name="cancellationToken" />, when supplied, stops the probe the moment it fires,
    ///     so a caller that outlives its caller — a card's look against the page's disposal — releases the probe's process
    ///     in milliseconds (<c>04</c> §7.4).
    ///     The verdict when the kind has a check, <see langword="false" /> — a probe refused the machine — or has none;
    ///     cancelled, <see langword="null" />; the page reads only <see langword="false" />, <c>04</c> §7.4.
    /// </summary>
    Task<bool?> LookAsync(DriverKind kind, CancellationToken cancellationToken);

    /// <summary>
    ///     The prerequisite finding for <paramref name="kind" /> on <paramref name="endpoint" />, synchronously with no
    ///     side effect, or <see langword="null" /> while no finding is known — the page cards' clickable sign
    ///     (<c>04</c> §2.1). The base default knows no finding; the hosted implementation overrides.
    /// </summary>
    DevicePrerequisiteFinding? MissingFor(DriverKind kind, string endpoint) => null;
}
