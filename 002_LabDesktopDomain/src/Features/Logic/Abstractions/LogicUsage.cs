using System;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Domain.Features.Logic.Abstractions
{
    /// <summary>
    /// What points into one configured logic artefact.
    /// </summary>
    public sealed record LogicUsage(
        LogicUsageKind Kind,
        string Location,
        string Name,
        Guid OwnerId,
        Guid TargetId);
}
