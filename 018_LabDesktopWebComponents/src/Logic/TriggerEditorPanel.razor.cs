/*
 * Renders the editor form for the currently selected scheduled trigger and writes each edit
 * straight back into properties on the parent `Logic` page, which holds all state.
 * `BuildRenderTree` lays out a header, a main column and a side rail. The main column wraps an
 * identity card and a schedule card in an `EngineeringReadOnlySurface` that gets the page's lock
 * flags. The side rail sits outside that surface and shows the trigger's last-fired, next-due and
 * skip-count values. Every input binds `Value` from a `Page` property and sets that property in
 * its `ValueChanged` callback, so the page must be supplied before the first render.
 */
namespace Lab.Desktop.Web.Components.Logic
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Lab.Desktop.Application.Presentation.Logic;
    using Lab.Desktop.Application.Shell;
    using Lab.Desktop.Domain.Features.Logic.Primitives;
    using Lab.Desktop.Web.Components.Pages;
    using Lab.Desktop.Web.Components.Shared.Inputs;
    using Lab.Desktop.Web.Components.Shared.Surfaces;
    using Lab.Desktop.Web.Resources;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.Extensions.Localization;

    // The editor surface for a scheduled trigger.  Identity (the Name text field), a read-only location line
    // (where the trigger is parented), the description, and a "Schedule" card that holds the editable
    // kind · interval · action trio.  A side rail shows the read-only last-fired / next-due / skip-count stamp.
    // Reads and mutates Page.* fields — never owns selection / mode / drafts.
    public class TriggerEditorPanel : ComponentBase
    {
        /// <summary>
        /// Required because every read and write in the render tree goes through it; the component
        /// keeps no copy of the trigger's fields.
        /// </summary>
        [Parameter, EditorRequired] public Logic Page { get; set; } = default!;

        [Inject] IStringLocalizer<LogicStrings> L { get; set; } = default!;
        /// <summary>
        /// Passed to `DateTimeReadout.DateAndTime` so the side rail's timestamps are formatted
        /// under the user's localization settings.
        /// </summary>
        [Inject] Lab.Desktop.Domain.Features.Settings.Abstractions.ILocalizationService Localization { get; set; } = default!;

        static readonly string Glyph = NodeGlyphs.Trigger;

        string KindName(TriggerKind kind) => L["Trigger_KindInterval"];

        /// <summary>
        /// Builds a fresh list on every read: a leading entry with a null `Id`, then one entry per
        /// page action choice. With two actions this gives three items. When `Page.TriggerActionId`
        /// is null, it matches the first entry, and selecting that entry writes null back.
        /// </summary>
        IReadOnlyList<ActionChoiceOption> ActionItems
        {
            get
            {
                var items = new List<ActionChoiceOption> { new(null, L["Trigger_NoAction"]) };
                items.AddRange(Page.ActionChoices.Select(a => new ActionChoiceOption(a.Id, a.Name)));
                return items;
            }
        }

        /// <summary>
        /// `Id` is nullable so the "no action" row can stand for the absence of an action alongside
        /// real action ids.
        /// </summary>
        sealed record ActionChoiceOption(System.Guid? Id, string Name);

        /// <summary>
        /// The integer passed with each frame is its sequence number, which Blazor's diff uses to
        /// match frames between renders. Keep each call site's number constant, and give new frames
        /// numbers that are not already used here.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<PanelHeader>(0);
            __builder.AddComponentParameter(1, "Glyph", Glyph);
            __builder.AddComponentParameter(2, "Title", Page.TriggerName);
            __builder.AddComponentParameter(3, "Sub", (string)L["Trigger_Sub"]);
            // The pills fragment emits a span only when the trigger is disabled. Otherwise it
            // renders nothing, and the header shows no pill.
            __builder.AddAttribute(4, "Pills", (RenderFragment)(pills =>
            {
                if (!Page.TriggerEnabled)
                {
                    pills.OpenElement(5, "span");
                    pills.AddAttribute(6, "class", "field-description");
                    pills.AddContent(7, (string)L["Editor_DisabledPill"]);
                    pills.CloseElement();
                }
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(8, "\r\n\r\n");

            __builder.OpenElement(9, "div");
            __builder.AddAttribute(10, "class", "lg-form-rail");

            __builder.OpenElement(11, "div");
            __builder.AddAttribute(12, "class", "lg-form-col");
            // Only the two editing cards go inside this surface. The side rail is added after the
            // surface and the column are closed, so the lock state is not passed to the rail.
            __builder.OpenComponent<EngineeringReadOnlySurface>(13);
            __builder.AddComponentParameter(14, "Locked", Page.LogicEditorLocked);
            // The surface is marked readable whenever engineering is not locked, independently of
            // the editor lock passed on the line above.
            __builder.AddComponentParameter(15, "Readable", !Page.EngineeringLocked);
            __builder.AddComponentParameter(16, "Reason", Page.LogicEditorReadOnlyReason);
            __builder.AddAttribute(17, "ChildContent", (RenderFragment)(surface =>
            {
                surface.OpenComponent<Card>(18);
                surface.AddAttribute(19, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenElement(20, "span");
                    card.AddAttribute(21, "class", "eyebrow");
                    card.AddContent(22, (string)L["Editor_IdentityHeading"]);
                    card.CloseElement();
                    card.AddMarkupContent(23, "\r\n            ");

                    card.OpenComponent<LabelledField>(24);
                    card.AddComponentParameter(25, "Label", (string)L["Editor_NameLabel"]);
                    card.AddAttribute(26, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<TextField>(27);
                        field.AddComponentParameter(28, "Value", Page.TriggerName);
                        // Each `ValueChanged` callback uses this component as its receiver. After
                        // `Page` is updated, the component therefore re-renders and picks up the
                        // new value.
                        field.AddComponentParameter(29, "ValueChanged",
                            EventCallback.Factory.Create<string>(this, (string v) => Page.TriggerName = v));
                        // The name is committed on blur rather than on each change. The
                        // description field below does not set this parameter.
                        field.AddComponentParameter(30, "CommitOnBlur", true);
                        field.CloseComponent();
                    }));
                    card.CloseComponent();
                    card.AddMarkupContent(31, "\r\n            ");

                    card.OpenElement(32, "div");
                    card.AddAttribute(33, "class", "lg-location");
                    card.AddContent(34, Page.TriggerLocationText);
                    card.CloseElement();
                    card.AddMarkupContent(35, "\r\n            ");

                    card.OpenComponent<LabelledField>(36);
                    card.AddComponentParameter(37, "Label", (string)L["Editor_DescriptionLabel"]);
                    card.AddAttribute(38, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<TextField>(39);
                        // A null description is shown as an empty box. Once the user types, the
                        // callback stores whatever string the field returns, not null.
                        field.AddComponentParameter(40, "Value", Page.TriggerDescription ?? string.Empty);
                        field.AddComponentParameter(41, "ValueChanged",
                            EventCallback.Factory.Create<string>(this, (string v) => Page.TriggerDescription = v));
                        field.CloseComponent();
                    }));
                    card.CloseComponent();
                }));
                surface.CloseComponent();
                surface.AddMarkupContent(42, "\r\n\r\n        ");

                surface.OpenComponent<Card>(43);
                surface.AddAttribute(44, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenElement(45, "span");
                    card.AddAttribute(46, "class", "eyebrow");
                    card.AddContent(47, (string)L["Trigger_ScheduleHeading"]);
                    card.CloseElement();
                    card.AddMarkupContent(48, "\r\n            ");

                    card.OpenElement(49, "div");
                    card.AddAttribute(50, "class", "lg-three-col");

                    card.OpenComponent<LabelledField>(51);
                    card.AddComponentParameter(52, "Label", (string)L["Variable_KindLabel"]);
                    card.AddComponentParameter(53, "Class", "ui-field-stack");
                    card.AddAttribute(54, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<ComboBox<TriggerKind, TriggerKind>>(55);
                        field.AddComponentParameter(56, "Items", Page.TriggerKinds);
                        // The same `KindName` delegate labels every entry in `Page.TriggerKinds`.
                        // The kind itself is both the item and its value, so no mapping is needed.
                        field.AddComponentParameter(57, "DisplaySelector", new Func<TriggerKind, string>(KindName));
                        field.AddComponentParameter(58, "ValueSelector", new Func<TriggerKind, TriggerKind>(static k => k));
                        field.AddComponentParameter(59, "Value", Page.TriggerKind);
                        field.AddComponentParameter(60, "ValueChanged",
                            EventCallback.Factory.Create<TriggerKind>(this, (TriggerKind v) => Page.TriggerKind = v));
                        field.CloseComponent();
                    }));
                    card.CloseComponent();
                    card.AddMarkupContent(61, "\r\n                ");

                    card.OpenComponent<LabelledField>(62);
                    card.AddComponentParameter(63, "Label", (string)L["Trigger_IntervalLabel"]);
                    card.AddComponentParameter(64, "Class", "ui-field-stack");
                    card.AddAttribute(65, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<TextField>(66);
                        // The interval is edited as raw text on the page. Any problem with it is
                        // reported through `Page.TriggerValidationMessage`, not by this field.
                        field.AddComponentParameter(67, "Value", Page.TriggerIntervalText);
                        field.AddComponentParameter(68, "ValueChanged",
                            EventCallback.Factory.Create<string>(this, (string v) => Page.TriggerIntervalText = v));
                        field.CloseComponent();
                    }));
                    card.CloseComponent();
                    card.AddMarkupContent(69, "\r\n                ");

                    card.OpenComponent<LabelledField>(70);
                    card.AddComponentParameter(71, "Label", (string)L["Trigger_ActionLabel"]);
                    card.AddComponentParameter(72, "Class", "ui-field-stack");
                    card.AddAttribute(73, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<ComboBox<ActionChoiceOption, System.Guid?>>(74);
                        // `ActionItems` is re-evaluated here on each render, so the list follows
                        // changes to `Page.ActionChoices`.
                        field.AddComponentParameter(75, "Items", ActionItems);
                        field.AddComponentParameter(76, "DisplaySelector", new Func<ActionChoiceOption, string>(static a => a.Name));
                        field.AddComponentParameter(77, "ValueSelector", new Func<ActionChoiceOption, System.Guid?>(static a => a.Id));
                        field.AddComponentParameter(78, "Value", Page.TriggerActionId);
                        field.AddComponentParameter(79, "ValueChanged",
                            EventCallback.Factory.Create<System.Guid?>(this, (System.Guid? v) => Page.TriggerActionId = v));
                        field.CloseComponent();
                    }));
                    card.CloseComponent();
                    // This closes the three-column grid, so the validation note below is placed
                    // after the grid rather than as a fourth cell inside it.
                    card.CloseElement();

                    // The caution note appears only for a non-blank message. Null, empty or
                    // whitespace-only messages render nothing.
                    if (!string.IsNullOrWhiteSpace(Page.TriggerValidationMessage))
                    {
                        card.OpenElement(80, "div");
                        card.AddAttribute(81, "class", "ui-note-caution lg-mt3");
                        card.AddContent(82, Page.TriggerValidationMessage);
                        card.CloseElement();
                    }
                }));
                surface.CloseComponent();
            }));
            // Closing the surface and then the form column here must happen before the rail column
            // opens, so the rail becomes a sibling inside `lg-form-rail`.
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(83, "\r\n\r\n    ");

            __builder.OpenElement(84, "div");
            __builder.AddAttribute(85, "class", "lg-rail-col");
            __builder.OpenComponent<Card>(86);
            __builder.AddAttribute(87, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenElement(88, "span");
                card.AddAttribute(89, "class", "eyebrow");
                card.AddContent(90, (string)L["Trigger_SchedulingHeading"]);
                card.CloseElement();
                card.AddMarkupContent(91, "\r\n            ");

                card.OpenElement(92, "span");
                card.AddAttribute(93, "class", "input-label");
                card.AddContent(94, (string)L["Trigger_LastFired"]);
                card.CloseElement();
                card.AddMarkupContent(95, "\r\n            ");
                card.OpenElement(96, "div");
                // An em dash is shown both when no trigger is selected and when the trigger has
                // never fired, because the null-conditional and the pattern fall through to the
                // same branch.
                card.AddContent(97, Page.SelectedTrigger?.LastFiredAt is { } lastFired ? DateTimeReadout.DateAndTime(lastFired, Localization) : "—");
                card.CloseElement();
                card.AddMarkupContent(98, "\r\n            ");

                card.OpenElement(99, "span");
                card.AddAttribute(100, "class", "input-label");
                card.AddContent(101, (string)L["Trigger_NextDue"]);
                card.CloseElement();
                card.AddMarkupContent(102, "\r\n            ");
                card.OpenElement(103, "div");
                // Same rule as last-fired: with no selection or no next-due value, the rail shows
                // an em dash.
                card.AddContent(104, Page.SelectedTrigger?.NextDueAt is { } nextDue ? DateTimeReadout.DateAndTime(nextDue, Localization) : "—");
                card.CloseElement();
                card.AddMarkupContent(105, "\r\n            ");

                card.OpenElement(106, "span");
                card.AddAttribute(107, "class", "input-label");
                card.AddContent(108, (string)L["Trigger_SkippedTicks"]);
                card.CloseElement();
                card.AddMarkupContent(109, "\r\n            ");
                card.OpenElement(110, "div");
                // The cast to `object?` lets a missing selection pass null, so the cell stays
                // empty instead of showing a dash or zero. A real count such as 3 is rendered as
                // its number.
                card.AddContent(111, (object?)Page.SelectedTrigger?.SkipCount);
                card.CloseElement();
                card.AddMarkupContent(112, "\r\n            ");

                card.OpenElement(113, "div");
                card.AddAttribute(114, "class", "field-description lg-hint");
                card.AddContent(115, (string)L["Trigger_SkipHint"]);
                card.CloseElement();
            }));
            __builder.CloseComponent();
            __builder.CloseElement();

            // This closes the `lg-form-rail` container opened after the header, which holds both
            // the form column and the rail column.
            __builder.CloseElement();
        }
    }
}
