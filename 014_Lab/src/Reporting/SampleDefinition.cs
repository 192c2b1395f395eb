/*
 * Describes one sample: a required number, name and logic folder, its devices, and delegates that
 * run its logic and tutorial, build its dashboards and load its process model.
 */
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Reporting;

internal sealed class SampleDefinition
{
    public required int Number { get; init; }
    public required string Name { get; init; }
    public required string LogicFolder { get; init; }
    /// <summary>
    /// Devices defaults to an empty list. The four delegates below are neither required nor
    /// initialized, so each stays null unless it is set.
    /// </summary>
    public IReadOnlyList<Device> Devices { get; init; } = [];
    public Func<Guid, CancellationToken, Task> Logic { get; init; }
    public Func<CancellationToken, Task> Tutorial { get; init; }
    public Func<SampleDashboards, IReadOnlyList<DashboardDefinition>> Screens { get; init; }
    public Func<CancellationToken, Task<ProcessModel>> Model { get; init; }
}
