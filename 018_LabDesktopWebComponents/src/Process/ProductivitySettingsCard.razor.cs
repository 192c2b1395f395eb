using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// Configures the quantity indicators measured by a model or selected Unit.
/// </summary>
public partial class ProductivitySettingsCard : ComponentBase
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
    /// Gets the editable parent model. It owns the productivity window and fallback indicator set.
    /// </summary>
    [Parameter, EditorRequired] public ProcessModel Model { get; set; } = default!;
    /// <summary>
    /// Gets the editable enclosed Unit. When set, its indicator set replaces the model's indicator set.
    /// </summary>
    [Parameter] public Unit? Unit { get; set; }
    /// <summary>
    /// Gets a value indicating whether editing is locked.
    /// </summary>
    [Parameter] public bool Disabled { get; set; }
    /// <summary>
    /// Gets the section title.
    /// </summary>
    [Parameter] public string? Title { get; set; }
    /// <summary>
    /// Gets additional help text rendered below the title.
    /// </summary>
    [Parameter] public string Legend { get; set; } = string.Empty;

    /// <summary>
    /// Gets the shared text provider used by the delete confirmation.
    /// </summary>
    [Inject] private IStringLocalizer<SharedStrings> SharedText { get; set; } = default!;
    /// <summary>
    /// Gets process-specific text.
    /// </summary>
    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = default!;

    /// <summary>
    /// Private-use code point rendered as the add button's glyph; its meaning depends on the icon
    /// font in use.
    /// </summary>
    private static readonly string AddGlyph = char.ConvertFromUtf32(0xE00D);

    /// <summary>
    /// Gets the list that the open structure actually owns.
    /// </summary>
    private ICollection<QuantityIndicator> Indicators => Unit?.QuantityIndicators ?? Model.QuantityIndicators;

    /// <summary>
    /// Gets the aggregate identifier that owns the currently presented draft.
    /// </summary>
    private Guid OwnerId => Unit?.Id ?? Model.Id;

    private ConfirmDialog _confirm = default!;
    /// <summary>
    /// Unpersisted indicator created from the add command. It is released once adopted.
    /// </summary>
    private QuantityIndicator? _draftIndicator;
    /// <summary>
    /// Tracks which owner the current draft belongs to; compared against OwnerId on every parameter
    /// update.
    /// </summary>
    private Guid _loadedOwnerId;

    private IReadOnlyList<QuantityIndicator> OrderedIndicators
    {
        get
        {
            if (_draftIndicator is null)
            {
                // Sorted by Order so the list does not depend on the collection's internal order.
                return [.. Indicators.OrderBy(indicator => indicator.Order)];
            }

            // The draft is always listed last, after the persisted indicators, whatever its Order
            // value.
            return
            [
                .. Indicators.OrderBy(indicator => indicator.Order),
                _draftIndicator
            ];
        }
    }

    /// <summary>
    /// Discards the draft when a different model or Unit is shown.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Parameters are set again on every parent render; the draft survives those unless the
        // owner actually changes.
        if (_loadedOwnerId == OwnerId)
        {
            return;
        }

        _loadedOwnerId = OwnerId;
        _draftIndicator = null;
    }

    /// <summary>
    /// Creates one inline draft in the active structure.
    /// </summary>
    private void AddIndicator()
    {
        // Only one draft may exist at a time; the add button is also disabled while one is open.
        if (Disabled || _draftIndicator is not null)
        {
            return;
        }

        _draftIndicator = NewIndicator(Model, Unit, Indicators);
    }

    /// <summary>
    /// Creates a draft without changing the supplied collection.
    /// </summary>
    internal static QuantityIndicator NewIndicator(
        ProcessModel model,
        Unit? unit,
        ICollection<QuantityIndicator> indicators)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(indicators);

        // The draft points at the Unit when one is given, otherwise at the model, never both.
        return new()
        {
            ModelId = unit is null ? model.Id : null,
            UnitId = unit?.Id,
            Name = $"Quantity {indicators.Count + 1}",
            Order = indicators.Count == 0 ? 0 : indicators.Max(current => current.Order) + 1
        };
    }

    /// <summary>
    /// Drafts are dropped without confirmation or saving; persisted indicators are confirmed,
    /// removed and saved, and restored if the save fails.
    /// </summary>
    private async Task RemoveIndicatorAsync(QuantityIndicator indicator)
    {
        if (Disabled)
        {
            return;
        }

        // A draft was never added to Indicators, so releasing the reference is enough to discard
        // it.
        if (indicator == _draftIndicator)
        {
            _draftIndicator = null;
            return;
        }

        var scope = Unit is null ? L["ProductivityCard_ConfirmDeleteModel"] : L["ProductivityCard_ConfirmDeleteUnit"];
        if (!await _confirm.ConfirmAsync(
                L["ProductivityCard_ConfirmDeleteTitle"],
                ConfirmDialog.DeleteMessage(indicator.Name, scope, SharedText)))
        {
            return;
        }

        // If the indicator is no longer in the collection, there is nothing to save or restore.
        if (!Indicators.Remove(indicator))
        {
            return;
        }

        // The whole model is saved even when the indicator belongs to a Unit.
        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
        {
            // Re-adding restores membership; the displayed order is unaffected because it comes
            // from Order, not insertion position.
            Indicators.Add(indicator);
        }
    }
}
