using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// Edits the shared productivity time horizon carried by a model or one of its units.
/// </summary>
public partial class ProductivityWindowFields : ComponentBase
{
    /// <summary>
    /// Gets or sets the mutation owner for the active editing session.
    /// </summary>
    [Inject] private ProcessWorkspaceState Workspace { get; set; } = default!;
    /// <summary>
    /// Gets or sets the mutation boundary passed along when saving.
    /// </summary>
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = default!;
    /// <summary>
    /// Gets the editable owner model. With no Unit, the fields edit this model.
    /// </summary>
    [Parameter, EditorRequired] public ProcessModel Model { get; set; } = default!;
    /// <summary>
    /// Gets the editable enclosed Unit. When set, the fields edit this Unit instead of the model.
    /// </summary>
    [Parameter] public Unit? Unit { get; set; }
    /// <summary>
    /// Gets a value indicating whether editing is locked.
    /// </summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>
    /// Gets the selectable time units in declaration order.
    /// </summary>
    private static IReadOnlyList<ProductivityTimeUnit> ProductivityTimeUnits { get; } =
        Enum.GetValues<ProductivityTimeUnit>();

    /// <summary>
    /// Gets the text provider for labels.
    /// </summary>
    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = default!;

    /// <summary>
    /// Gets the window length of the Unit, or of the model when no Unit is set.
    /// </summary>
    private int WindowLength => Unit?.ProductivityWindowLength ?? Model.ProductivityWindowLength;

    /// <summary>
    /// Gets the time unit applied to <see cref="WindowLength"/>.
    /// </summary>
    private ProductivityTimeUnit WindowUnit => Unit?.ProductivityWindowUnit ?? Model.ProductivityWindowUnit;

    /// <summary>
    /// Localizes the visible selector entry.
    /// </summary>
    internal static string WindowUnitLabel(ProductivityTimeUnit unit, IStringLocalizer text)
        => unit == ProductivityTimeUnit.Hour ? text["Window_UnitHours"] : text["Window_UnitDays"];

    /// <summary>
    /// Writes to the Unit when one is set, otherwise to the model, and reverts that same field if
    /// saving fails.
    /// </summary>
    private async Task OnWindowLengthChanged(int value)
    {
        if (Disabled)
        {
            return;
        }

        var previous = value;
        // Lengths below 1 are raised to 1, matching the field's Min, so zero or negative input
        // saves as 1.
        previous = Math.Max(1, previous);

        if (Unit is { } unit)
        {
            var previousLength = unit.ProductivityWindowLength;
            unit.ProductivityWindowLength = previous;
            // The whole model is saved because the Unit is part of it.
            if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
            {
                // Only the length is reverted; the unit field is left as it is.
                unit.ProductivityWindowLength = previousLength;
            }

            return;
        }

        var previousModelLength = Model.ProductivityWindowLength;
        Model.ProductivityWindowLength = previous;
        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
        {
            Model.ProductivityWindowLength = previousModelLength;
        }
    }

    /// <summary>
    /// Same write, save and revert pattern as the length, applied to the time unit.
    /// </summary>
    private async Task OnWindowUnitChanged(ProductivityTimeUnit value)
    {
        if (Disabled)
        {
            return;
        }

        if (Unit is { } unit)
        {
            var previous = unit.ProductivityWindowUnit;
            unit.ProductivityWindowUnit = value;
            // The whole model is saved here too, since the Unit is part of it.
            if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
            {
                unit.ProductivityWindowUnit = previous;
            }

            return;
        }

        var previousModel = Model.ProductivityWindowUnit;
        Model.ProductivityWindowUnit = value;
        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
        {
            Model.ProductivityWindowUnit = previousModel;
        }
    }
}
