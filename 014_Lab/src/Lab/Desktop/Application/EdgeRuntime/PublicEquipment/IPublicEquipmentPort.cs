using System.Threading;
using System.Threading.Tasks;

namespace Lab.Desktop.Application.EdgeRuntime.PublicEquipment;

/// <summary>
/// The outward service surface of the running equipment.
///
/// Scope P1: writes of values (<see cref="WriteAsync"/> and <see cref="WriteVariableAsync"/>).
/// Scope P2: command calls (<see cref="CallAsync"/>).
/// </summary>
public interface IPublicEquipmentPort
{
    // ── Scope P1: write of values ───────────────────────────────────────────

    Task<PublicTagWriteResult> WriteAsync(
        PublicTagWriteRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes a tag declared as a public variable. Defaulted, not abstract: an implementation
    /// that does not offer the call answers as a service that is unavailable.
    /// </summary>
    Task<PublicTagWriteResult> WriteVariableAsync(
        PublicVariableWriteRequest request,
        CancellationToken cancellationToken = default)
        => Task.FromResult(new PublicTagWriteResult(PublicTagWriteStatus.ServiceUnavailable));

    // ── Scope P2: call ──────────────────────────────────────────────────────

    /// <summary>
    /// Invokes a command on the running equipment and reports its outcome as a
    /// <see cref="PublicCommandResult"/>.
    /// </summary>
    Task<PublicCommandResult> CallAsync(
        PublicCommandRequest request,
        CancellationToken cancellationToken = default);
}
