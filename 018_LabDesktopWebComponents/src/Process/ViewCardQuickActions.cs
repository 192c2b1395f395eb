/*
 * Renders a view card of quick operator actions, each a labelled row of pickers and a button:
 * capture a snapshot from a Datalog, evaluate a Datalog against an EvaluationDefinition, and apply
 * a Recipe. BuildRenderTree wraps BuildCardContent in a Card. BuildCardContent adds the head, then
 * a LabelledField for each row whose gate and lists allow it, with BuildSnapshotLine,
 * BuildEvaluateLine or BuildRecipeLine as its content. The card holds no state of its own:
 * selected ids, availability flags, block reasons and click handlers all come from the parent, and
 * each pick or click is relayed back through an EventCallback.
 */
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Web.Resources;
using Lab.Desktop.Application.Presentation.Process;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// Render-only card for the quick operator actions: snapshot a Datalog,
/// evaluate now, and apply a Recipe. Each action's availability and disabled
/// reason arrive as parameters; this card relays the picked targets + clicks.
/// <see cref="Permitted"/> is the access gate — false hides the controls.
/// </summary>
public sealed class ViewCardQuickActions : ComponentBase
{
    // ── snapshot ──
    [Parameter] public Guid? SnapshotDatalogId { get; set; }
    /// <summary>
    /// Each Guid? selection pairs with a Changed callback for two-way binding; the card never
    /// assigns the property itself, so a picker shows a new pick only after the parent updates the
    /// bound value and re-renders.
    /// </summary>
    [Parameter] public EventCallback<Guid?> SnapshotDatalogIdChanged { get; set; }

    // ── evaluate ──
    [Parameter] public Guid? EvaluateDatalogId { get; set; }
    [Parameter] public EventCallback<Guid?> EvaluateDatalogIdChanged { get; set; }
    /// <summary>
    /// EvaluationId names the chosen EvaluationDefinition and is relayed like the Datalog ids; this
    /// card does not check it against Evaluations.
    /// </summary>
    [Parameter] public Guid? EvaluationId { get; set; }
    [Parameter] public EventCallback<Guid?> EvaluationIdChanged { get; set; }

    // ── recipe ──
    [Parameter] public Guid? RecipeId { get; set; }
    [Parameter] public EventCallback<Guid?> RecipeIdChanged { get; set; }

    // ── availability + blocked reasons (null reason = allowed) ──
    [Parameter] public bool CanSnapshot { get; set; }
    [Parameter] public bool CanEvaluateNow { get; set; }
    [Parameter] public bool CanApplyRecipe { get; set; }
    [Parameter] public string? SnapshotBlockReason { get; set; }
    [Parameter] public string? EvaluateNowBlockReason { get; set; }
    [Parameter] public string? ApplyRecipeBlockReason { get; set; }

    // ── actions ──
    [Parameter] public EventCallback OnSnapshot { get; set; }
    [Parameter] public EventCallback OnEvaluateNow { get; set; }
    [Parameter] public EventCallback OnApplyRecipe { get; set; }

    /// <summary>Shows the busy footnote under the actions.</summary>
    [Parameter] public bool BusyNote { get; set; }

    /// <summary>The access gate — false hides the actions.</summary>
    [Parameter] public bool Permitted { get; set; } = true;

    /// <summary>The Datalogs offered as snapshot and evaluation sources.</summary>
    [Parameter] public IReadOnlyList<Datalog> Datalogs { get; set; } = [];

    /// <summary>The EvaluationDefinitions offered for Evaluate.</summary>
    [Parameter] public IReadOnlyList<EvaluationDefinition> Evaluations { get; set; } = [];

    /// <summary>The Recipes offered for Apply.</summary>
    [Parameter] public IReadOnlyList<Recipe> Recipes { get; set; } = [];

    /// <summary>
    /// LayerText supplies the shared canonical card name; L supplies this card's own labels,
    /// tooltips and notes.
    /// </summary>
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.ProcessStrings> LayerText { get; set; } = default!;

    [Inject] private IStringLocalizer<Lab.Desktop.Web.Resources.ProcessStrings> L { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Card>(0);
        builder.AddComponentParameter(1, "Class", "unit-view-card");
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)BuildCardContent);
        builder.CloseComponent();
    }

    private void BuildCardContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ViewCardHead>(0);
        builder.AddComponentParameter(1, nameof(ViewCardHead.Title), ProcessViewCardNames.For(ProcessViewCardKind.QuickActions, LayerText));
        // ViewCardHead shows Sub as a second line only when it is not blank, so an empty localized
        // value leaves a one-line head.
        builder.AddComponentParameter(2, nameof(ViewCardHead.Sub), L["Quick_Sub"].Value);
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n    ");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "unit-quick-actions");

        // Snapshot needs only access and at least one Datalog to choose from.
        if (Permitted && Datalogs.Count > 0)
        {
            builder.OpenComponent<LabelledField>(6);
            builder.AddComponentParameter(7, "Label", L["Quick_SnapshotLabel"].Value);
            builder.AddComponentParameter(8, "Class", "ui-field-stack");
            builder.AddComponentParameter(9, "ChildContent", (RenderFragment)BuildSnapshotLine);
            builder.CloseComponent();
        }

        // Evaluate needs both lists. With 3 Datalogs and 0 EvaluationDefinitions, the snapshot row
        // renders but this one does not.
        if (Permitted && Datalogs.Count > 0 && Evaluations.Count > 0)
        {
            builder.OpenComponent<LabelledField>(10);
            builder.AddComponentParameter(11, "Label", L["Quick_EvaluateLabel"].Value);
            builder.AddComponentParameter(12, "Class", "ui-field-stack");
            builder.AddComponentParameter(13, "ChildContent", (RenderFragment)BuildEvaluateLine);
            builder.CloseComponent();
        }

        // Recipe availability ignores Datalogs, so this row can be the only one shown.
        if (Permitted && Recipes.Count > 0)
        {
            builder.OpenComponent<LabelledField>(14);
            builder.AddComponentParameter(15, "Label", L["Quick_RecipeLabel"].Value);
            builder.AddComponentParameter(16, "Class", "ui-field-stack");
            builder.AddComponentParameter(17, "ChildContent", (RenderFragment)BuildRecipeLine);
            builder.CloseComponent();
        }

        // Closing the actions container here puts the busy note below it rather than among the
        // rows. If Permitted is false, the container still renders, empty.
        builder.CloseElement();

        // The note uses the snapshot row's conditions plus BusyNote, so it never shows without the
        // Datalog picker above it.
        if (Permitted && BusyNote && Datalogs.Count > 0)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "field-description unit-view-note");
            builder.AddContent(20, L["Quick_BusyNote"].Value);
            builder.CloseElement();
        }
    }

    private void BuildSnapshotLine(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "unit-quick-line");

        // Values are typed Guid?, so an unselected picker can carry null through Value.
        builder.OpenComponent<ComboBox<Datalog, Guid?>>(2);
        builder.AddComponentParameter(3, "Items", Datalogs);
        builder.AddComponentParameter(4, "DisplaySelector", new Func<Datalog, string>(d => d.Name));
        builder.AddComponentParameter(5, "ValueSelector", new Func<Datalog, Guid?>(d => d.Id));
        builder.AddComponentParameter(6, "Value", SnapshotDatalogId);
        builder.AddComponentParameter(7, "ValueChanged",
            EventCallback.Factory.Create<Guid?>(this, (Guid? value) => SnapshotDatalogIdChanged.InvokeAsync(value)));
        builder.CloseComponent();
        builder.AddMarkupContent(8, "\r\n                    ");

        builder.OpenComponent<Button>(9);
        builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create(this, () => OnSnapshot.InvokeAsync()));
        builder.AddComponentParameter(11, "Disabled", !CanSnapshot);
        // Falls back to the localized default tooltip only when SnapshotBlockReason is null; an
        // empty string is passed on as is.
        builder.AddComponentParameter(12, "Tooltip", SnapshotBlockReason ?? L["Quick_CaptureTooltip"].Value);
        // The label fragment writes into its own builder, so its sequence 0 does not clash with
        // the outer frame numbers.
        builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(content => content.AddContent(0, L["Quick_Capture"].Value)));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Shares the Datalogs list with the snapshot row but reads and reports EvaluateDatalogId, so
    /// the two pickers can hold different Datalogs.
    /// </summary>
    private void BuildEvaluateLine(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "unit-quick-line");

        builder.OpenComponent<ComboBox<Datalog, Guid?>>(2);
        builder.AddComponentParameter(3, "Items", Datalogs);
        builder.AddComponentParameter(4, "DisplaySelector", new Func<Datalog, string>(d => d.Name));
        builder.AddComponentParameter(5, "ValueSelector", new Func<Datalog, Guid?>(d => d.Id));
        builder.AddComponentParameter(6, "Value", EvaluateDatalogId);
        builder.AddComponentParameter(7, "ValueChanged",
            EventCallback.Factory.Create<Guid?>(this, (Guid? value) => EvaluateDatalogIdChanged.InvokeAsync(value)));
        builder.CloseComponent();
        builder.AddMarkupContent(8, "\r\n                    ");

        builder.OpenComponent<ComboBox<EvaluationDefinition, Guid?>>(9);
        builder.AddComponentParameter(10, "Items", Evaluations);
        builder.AddComponentParameter(11, "DisplaySelector", new Func<EvaluationDefinition, string>(e => e.Name));
        builder.AddComponentParameter(12, "ValueSelector", new Func<EvaluationDefinition, Guid?>(e => e.Id));
        builder.AddComponentParameter(13, "Value", EvaluationId);
        // This second picker has its own AriaLabel; the Datalog picker beside it has none.
        builder.AddComponentParameter(14, "AriaLabel", L["Quick_EvaluationAria"].Value);
        builder.AddComponentParameter(15, "ValueChanged",
            EventCallback.Factory.Create<Guid?>(this, (Guid? value) => EvaluationIdChanged.InvokeAsync(value)));
        builder.CloseComponent();
        builder.AddMarkupContent(16, "\r\n                    ");

        builder.OpenComponent<Button>(17);
        builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create(this, () => OnEvaluateNow.InvokeAsync()));
        builder.AddComponentParameter(19, "Disabled", !CanEvaluateNow);
        // Uses the same null fallback as the snapshot tooltip, here with EvaluateNowBlockReason.
        builder.AddComponentParameter(20, "Tooltip", EvaluateNowBlockReason ?? L["Quick_EvaluateTooltip"].Value);
        builder.AddComponentParameter(21, "ChildContent", (RenderFragment)(content => content.AddContent(0, L["Quick_Evaluate"].Value)));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Built like the snapshot line, with Recipes as items and RecipeId bound through
    /// RecipeIdChanged.
    /// </summary>
    private void BuildRecipeLine(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "unit-quick-line");

        builder.OpenComponent<ComboBox<Recipe, Guid?>>(2);
        builder.AddComponentParameter(3, "Items", Recipes);
        builder.AddComponentParameter(4, "DisplaySelector", new Func<Recipe, string>(r => r.Name));
        builder.AddComponentParameter(5, "ValueSelector", new Func<Recipe, Guid?>(r => r.Id));
        builder.AddComponentParameter(6, "Value", RecipeId);
        builder.AddComponentParameter(7, "ValueChanged",
            EventCallback.Factory.Create<Guid?>(this, (Guid? value) => RecipeIdChanged.InvokeAsync(value)));
        builder.CloseComponent();
        builder.AddMarkupContent(8, "\r\n                    ");

        builder.OpenComponent<Button>(9);
        builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create(this, () => OnApplyRecipe.InvokeAsync()));
        // Disabled follows CanApplyRecipe only; this card does not require a selected RecipeId to
        // enable the button.
        builder.AddComponentParameter(11, "Disabled", !CanApplyRecipe);
        builder.AddComponentParameter(12, "Tooltip", ApplyRecipeBlockReason ?? L["Quick_ApplyTooltip"].Value);
        builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(content => content.AddContent(0, L["Quick_Apply"].Value)));
        builder.CloseComponent();

        builder.CloseElement();
    }
}
