using System;
using System.Runtime.CompilerServices;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Definitions;

/// <summary>
/// One provisioning fact from the manager's save/delete path.
/// </summary>
/// <param name="Subject">
/// What kind of thing changed.
/// </param>
/// <param name="SubjectId">
/// The changed subject's id.
/// </param>
/// <param name="Removed">
/// Whether the subject was removed.
/// </param>
public sealed record ConnectorProvisioningChange(
    ConnectorProvisioningSubject Subject, Guid SubjectId, bool Removed);
