/*
 * Builds the property-panel editor sections for six canvas component kinds (button, interlock
 * status, occurrence list, point table, comment timeline and line chart) and holds three small
 * button handlers. Each RenderSection method writes frames into a RenderTreeBuilder passed in by
 * the caller and binds its inputs straight to the given view model: every edit callback inside
 * these sections assigns a view-model property or calls one of its add or remove methods.
 * Callbacks are created with the panel as receiver, so the panel re-renders after each change and
 * shows the updated model. The point and series lists render one EditorPropertyCard per item,
 * keyed by the item object, followed by an add button. Flags on the view model, such as
 * HasEditNotice and HasHiddenRows, decide whether status hints appear under a section.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Process;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Canvas;

public partial class EditorPropertyPanel
{
    #region Handlers

    /// <summary>
    /// Hands the result of S on the change event to SetButtonColor for this button, with true as
    /// the third argument; the color is applied through that shared method rather than by setting a
    /// property here.
    /// </summary>
    void ChangeMarkerColor(ButtonComponentViewModel button, ChangeEventArgs e) => SetButtonColor(button, S(e), true);

    /// <summary>
    /// Stores the search text exactly as received, including null, so whatever reads IconSearch
    /// must handle a null value as well as an empty one.
    /// </summary>
    void IconSearchChanged(ButtonComponentViewModel button, string? text) => button.IconSearch = text;

    /// <summary>
    /// Clears the glyph by setting an empty string rather than null, so readers of Glyph see a
    /// non-null value after this runs.
    /// </summary>
    void ClearGlyph(ButtonComponentViewModel button) => button.Glyph = string.Empty;

    /// <summary>
    /// Renders the button's size editor and, when it applies, a status hint; the button view model
    /// is the only state it touches.
    /// </summary>
    void RenderSection(RenderTreeBuilder __builder2, ButtonComponentViewModel button)
    {
        __builder2.OpenComponent<EditorStatedSize>(1706);
        // The button is cast to IStatedSizeEditing, so EditorStatedSize edits the same object
        // through that interface and size changes land directly on the button model.
        __builder2.AddComponentParameter(1707, "Vm", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Lab.Desktop.Application.Presentation.Dashboard.Canvas.IStatedSizeEditing>((Lab.Desktop.Application.Presentation.Dashboard.Canvas.IStatedSizeEditing)(button)));
        __builder2.CloseComponent();
        // The hint is added only when AnswerTakesTheTitle returns true for this button; role
        // "status" lets assistive technology announce it when it appears.
        if (AnswerTakesTheTitle(button))
        {
            __builder2.OpenElement(1708, "div");
            __builder2.AddAttribute(1709, "class", "edit-hint is-capped");
            __builder2.AddAttribute(1710, "role", "status");
            __builder2.AddContent(1711, L["Prop_AnswerTakesTheTitle"]);
            __builder2.CloseElement();
        }
    }

    /// <summary>
    /// Renders a process-unit picker for an interlock status; the selected unit is read from and
    /// written back to interlock.SelectedUnitId.
    /// </summary>
    void RenderSection1(RenderTreeBuilder __builder2, InterlockStatusComponentViewModel interlock)
    {
        __builder2.OpenElement(1715, "label");
        __builder2.AddAttribute(1716, "class", "edit-field");
        __builder2.AddContent(1717, L["Prop_ProcessUnit"]);
        __builder2.AddMarkupContent(1718, "\r\n                ");
        // The combo box is typed over IdOption items with a nullable Guid value, so "no unit
        // chosen" is represented as null rather than as an empty Guid.
        __builder2.OpenComponent<global::Lab.Desktop.Web.Components.Shared.Inputs.ComboBox<IdOption, Guid?>>(1719);
        // The item list comes from ChoiceOptions applied to the interlock's UnitOptions, and it is
        // rebuilt on every render of this section.
        __builder2.AddComponentParameter(1720, "Items", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<global::Lab.Desktop.Application.Presentation.Process.IdOption>>(ChoiceOptions(interlock.UnitOptions)));
        // Each option shows its Label and is identified by its Id; both selectors are static
        // lambdas, so they capture nothing from the panel or the view model.
        __builder2.AddComponentParameter(1721, "DisplaySelector", (object)(new global::System.Func<Lab.Desktop.Application.Presentation.Process.IdOption, string>(static o => o.Label)));
        __builder2.AddComponentParameter(1722, "ValueSelector", (object)(new global::System.Func<Lab.Desktop.Application.Presentation.Process.IdOption, global::System.Nullable<global::System.Guid>>(static o => o.Id)));
        __builder2.AddComponentParameter(1723, "Value", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::System.Guid>>(interlock.SelectedUnitId));
        // Choosing an option assigns its Id to SelectedUnitId; because the callback's receiver is
        // the panel, the panel re-renders afterwards and the combo box receives the new Value.
        __builder2.AddComponentParameter(1724, "ValueChanged", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::System.Nullable<global::System.Guid>>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Nullable<global::System.Guid>>(this, new global::System.Action<global::System.Nullable<global::System.Guid>>(id => interlock.SelectedUnitId = id))));
        __builder2.AddComponentParameter(1725, "AriaLabel", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)L["Prop_ProcessUnit"]));
        __builder2.CloseComponent();
        __builder2.CloseElement();
    }

    /// <summary>
    /// Same unit picker as the interlock section, bound to the occurrence list's UnitOptions and
    /// SelectedUnitId; a change to one section's markup is not shared with the other, so both need
    /// the same edit.
    /// </summary>
    void RenderSection2(RenderTreeBuilder __builder2, OccurrenceListComponentViewModel occurrences)
    {
        __builder2.OpenElement(1729, "label");
        __builder2.AddAttribute(1730, "class", "edit-field");
        __builder2.AddContent(1731, L["Prop_ProcessUnit"]);
        __builder2.AddMarkupContent(1732, "\r\n                ");
        __builder2.OpenComponent<global::Lab.Desktop.Web.Components.Shared.Inputs.ComboBox<IdOption, Guid?>>(1733);
        __builder2.AddComponentParameter(1734, "Items", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<global::Lab.Desktop.Application.Presentation.Process.IdOption>>(ChoiceOptions(occurrences.UnitOptions)));
        __builder2.AddComponentParameter(1735, "DisplaySelector", (object)(new global::System.Func<Lab.Desktop.Application.Presentation.Process.IdOption, string>(static o => o.Label)));
        __builder2.AddComponentParameter(1736, "ValueSelector", (object)(new global::System.Func<Lab.Desktop.Application.Presentation.Process.IdOption, global::System.Nullable<global::System.Guid>>(static o => o.Id)));
        __builder2.AddComponentParameter(1737, "Value", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::System.Guid>>(occurrences.SelectedUnitId));
        __builder2.AddComponentParameter(1738, "ValueChanged", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::System.Nullable<global::System.Guid>>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Nullable<global::System.Guid>>(this, new global::System.Action<global::System.Nullable<global::System.Guid>>(id => occurrences.SelectedUnitId = id))));
        __builder2.AddComponentParameter(1739, "AriaLabel", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)L["Prop_ProcessUnit"]));
        __builder2.CloseComponent();
        __builder2.CloseElement();
    }

    /// <summary>
    /// Renders the maximum-items field for an occurrence list, a fixed explanatory hint and, when
    /// the model reports one, an edit notice.
    /// </summary>
    void RenderSection3(RenderTreeBuilder __builder2, OccurrenceListComponentViewModel occurrences)
    {
        __builder2.OpenElement(1744, "label");
        __builder2.AddAttribute(1745, "class", "edit-field");
        __builder2.AddContent(1746, L["Prop_EpisodesAtMost"]);
        __builder2.OpenElement(1747, "input");
        // The input is bound to MaxItemsText as a string, so any text the user types is stored as
        // typed; this section does no parsing or range check.
        __builder2.AddAttribute(1748, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(occurrences.MaxItemsText));
        // The binder writes the new text on the DOM change event, which fires when the field loses
        // focus or Enter is pressed, not on every keystroke.
        __builder2.AddAttribute(1749, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => occurrences.MaxItemsText = __value, occurrences.MaxItemsText));
        // Tells the renderer that the onchange handler updates the "value" attribute, so the
        // rendered value and the DOM value stay in step after an edit.
        __builder2.SetUpdatesAttributeName("value");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1750, "\r\n            ");
        __builder2.OpenElement(1751, "div");
        __builder2.AddAttribute(1752, "class", "edit-hint");
        __builder2.AddContent(1753, L["Prop_ActiveEpisodesComeFirstAndTheMostRecentFollo"]);
        __builder2.CloseElement();
        // The notice text is shown only while HasEditNotice is true; its wording comes from the
        // view model's EditNotice, not from a fixed key.
        if (occurrences.HasEditNotice)
        {
            __builder2.OpenElement(1754, "div");
            __builder2.AddAttribute(1755, "class", "edit-hint is-capped");
            __builder2.AddAttribute(1756, "role", "status");
            __builder2.AddContent(1757, occurrences.EditNotice);
            __builder2.CloseElement();
        }
    }

    /// <summary>
    /// Renders the editable list of points for a point table: a heading, a hint, one card per row,
    /// an add button and up to two status notices.
    /// </summary>
    void RenderSection4(RenderTreeBuilder __builder2, PointTableComponentViewModel table)
    {
        __builder2.OpenElement(1761, "div");
        __builder2.AddAttribute(1762, "class", "edit-section-sub");
        __builder2.AddContent(1763, L["Prop_Points"]);
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1764, "\r\n            ");
        __builder2.OpenElement(1765, "div");
        __builder2.AddAttribute(1766, "class", "edit-hint");
        __builder2.AddContent(1767, L["Prop_EachPointIsOneRowInTheOrderDeclaredAPointTha"]);
        __builder2.CloseElement();
        // Cards follow the order of table.Rows, so the on-screen order always matches the list
        // order the view model keeps.
        foreach (var point in table.Rows)
        {
            // Gives a 1-based position for the card title: the third row has IndexOf 2, so __index
            // is 3.
            var __index = table.Rows.IndexOf(point) + 1;
            __builder2.OpenComponent<EditorPropertyCard>(1768);
            __builder2.AddComponentParameter(1769, "Title", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)PointTitle(point, __index)));
            // Detail combines the computed title with the point's Address through Aside, so the
            // card shows both the title and where the point comes from.
            __builder2.AddComponentParameter(1770, "Detail", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)Aside(PointTitle(point, __index), point.Address)));
            __builder2.AddComponentParameter(1771, "RemoveLabel", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)L["Prop_RemovePoint"]));
            // The remove callback captures the row object itself, so it removes that exact point
            // even if rows before it were added or removed since this render.
            __builder2.AddComponentParameter(1772, "OnRemove", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new global::System.Action(() => table.RemoveRow(point)))));
            __builder2.AddAttribute(1773, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
            {
                __builder3.OpenElement(1774, "span");
                __builder3.AddAttribute(1775, "class", "edit-field");
                __builder3.AddAttribute(1776, "aria-hidden", "true");
                // The tone glyph is inserted as a MarkupString, so its text is rendered as markup
                // rather than escaped; aria-hidden keeps screen readers from reading it.
                __builder3.AddContent(1777, (MarkupString)InterlockPill.Glyph(point.Tone));
                __builder3.CloseElement();
                __builder3.AddContent(1778, "\r\n                    ");
                __builder3.OpenComponent<EditorScalarSource>(1779);
                // The source picker gets the panel's CatalogueChoices, a list of option lists,
                // together with the point's current SourceIndex and UnitId.
                __builder3.AddComponentParameter(1780, "Catalogue", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<global::System.Collections.Generic.IReadOnlyList<CatalogueOption>>>(CatalogueChoices));
                __builder3.AddComponentParameter(1781, "SourceIndex", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<int>>(point.SourceIndex));
                __builder3.AddComponentParameter(1782, "Unit", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::System.Guid>>(point.UnitId));
                // No member list is supplied and the validator returns null for every input, so
                // this picker reports no validation message for any entry.
                __builder3.AddComponentParameter(1783, "Members", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<string>?>(null));
                __builder3.AddComponentParameter(1784, "Validate", (object)(new global::System.Func<string, string?>(_ => null)));
                // Each of the three change callbacks writes a single property on the point
                // (SourceIndex, UnitId or SourceMember); they are independent, so one change does
                // not reset the others here.
                __builder3.AddComponentParameter(1785, "SourceIndexChanged", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::System.Nullable<int>>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Nullable<int>>(this, new global::System.Action<global::System.Nullable<int>>(source => point.SourceIndex = source))));
                __builder3.AddComponentParameter(1786, "UnitChanged", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::System.Nullable<global::System.Guid>>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Nullable<global::System.Guid>>(this, new global::System.Action<global::System.Nullable<global::System.Guid>>(unit => point.UnitId = unit))));
                __builder3.AddComponentParameter(1787, "MemberChanged", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<string>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, new global::System.Action<string>(member => point.SourceMember = member))));
                // Required is set to true and ExtendedBridge to false for every point, so these
                // two settings cannot differ from row to row.
                __builder3.AddComponentParameter(1788, "Required", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                __builder3.AddComponentParameter(1789, "ExtendedBridge", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
                __builder3.CloseComponent();
                __builder3.AddContent(1790, "\r\n                    ");
                __builder3.OpenComponent<EditorPropertySelect<string>>(1791);
                __builder3.AddComponentParameter(1792, "Label", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)L["Prop_EmptySelectionPolicy"]));
                // The empty-selection select draws its options from EmptyPolicyOptions and shows
                // each option's Label both in the closed field and in the open list.
                __builder3.AddComponentParameter(1793, "Options", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<EditorPropertySelect<string>.Option>?>(EmptyPolicyOptions));
                __builder3.AddComponentParameter(1794, "ValueLabel", (global::Microsoft.AspNetCore.Components.RenderFragment<EditorPropertySelect<string>.Option>)(__option =>
                    {
                        return __builder4 =>
                        {
                            __builder4.AddContent(1795, (string)(__option.Label));
                        };
                    }));
                __builder3.AddComponentParameter(1796, "OptionLabel", (global::Microsoft.AspNetCore.Components.RenderFragment<EditorPropertySelect<string>.Option>)(__option =>
                    {
                        return __builder4 =>
                        {
                            __builder4.AddContent(1797, (string)(__option.Label));
                        };
                    }));
                // A null or empty policy is shown as "HideIfEmpty", but the point keeps its empty
                // value until the user picks an option; for example, a policy of "" displays as
                // HideIfEmpty while EmptySelectionPolicy stays "".
                __builder3.AddComponentParameter(1798, "Value", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)(string.IsNullOrEmpty(point.EmptySelectionPolicy) ? "HideIfEmpty" : point.EmptySelectionPolicy)));
                // Picking an option writes its value to EmptySelectionPolicy, which from then on
                // replaces the displayed default.
                __builder3.AddComponentParameter(1799, "ValueChanged", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<string>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, new global::System.Action<string>(v => point.EmptySelectionPolicy = v))));
                __builder3.CloseComponent();
                __builder3.AddContent(1800, "\r\n                    ");
                // The clamp select is typed over ClampPolicy, so its options come from
                // ClampPolicyOptions and the chosen value is assigned unchanged to
                // ClampToOriginal.
                __builder3.OpenComponent<EditorPropertySelect<ClampPolicy>>(1801);
                __builder3.AddComponentParameter(1802, "Label", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)L["Prop_ClampToOriginal"]));
                __builder3.AddComponentParameter(1803, "Options", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<EditorPropertySelect<ClampPolicy>.Option>?>(ClampPolicyOptions));
                __builder3.AddComponentParameter(1804, "ValueLabel", (global::Microsoft.AspNetCore.Components.RenderFragment<EditorPropertySelect<ClampPolicy>.Option>)(__option =>
                    {
                        return __builder4 =>
                        {
                            __builder4.AddContent(1805, (string)(__option.Label));
                        };
                    }));
                __builder3.AddComponentParameter(1806, "OptionLabel", (global::Microsoft.AspNetCore.Components.RenderFragment<EditorPropertySelect<ClampPolicy>.Option>)(__option =>
                    {
                        return __builder4 =>
                        {
                            __builder4.AddContent(1807, (string)(__option.Label));
                        };
                    }));
                __builder3.AddComponentParameter(1808, "Value", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Lab.Desktop.Application.Presentation.Dashboard.Canvas.ClampPolicy>(point.ClampToOriginal));
                __builder3.AddComponentParameter(1809, "ValueChanged", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<Lab.Desktop.Application.Presentation.Dashboard.Canvas.ClampPolicy>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Lab.Desktop.Application.Presentation.Dashboard.Canvas.ClampPolicy>(this, new global::System.Action<Lab.Desktop.Application.Presentation.Dashboard.Canvas.ClampPolicy>(policy => point.ClampToOriginal = policy))));
                __builder3.CloseComponent();
            }
            ));
            // Keying each card by its point object keeps a card's component state attached to that
            // point when rows are inserted or removed, instead of passing it to whichever card now
            // sits at the same position.
            __builder2.SetKey((object)point);
            __builder2.CloseComponent();
        }
        __builder2.OpenElement(1812, "button");
        // The click handler ignores the mouse event arguments and only calls AddPoint; the new row
        // appears once the panel re-renders.
        __builder2.AddAttribute(1813, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Action(() => table.AddPoint())));
        __builder2.AddContent(1814, L["Prop_AddPoint"]);
        __builder2.CloseElement();
        // The edit notice and the hidden-rows notice are checked separately, so both can be shown
        // at once, with the edit notice first.
        if (table.HasEditNotice)
        {
            __builder2.OpenElement(1815, "div");
            __builder2.AddAttribute(1816, "class", "edit-hint is-capped");
            __builder2.AddAttribute(1817, "role", "status");
            __builder2.AddContent(1818, table.EditNotice);
            __builder2.CloseElement();
        }
        // When HasHiddenRows is true, HiddenRowText is shown so the user knows the table holds
        // rows that this list is not displaying.
        if (table.HasHiddenRows)
        {
            __builder2.OpenElement(1819, "div");
            __builder2.AddAttribute(1820, "class", "edit-hint is-capped");
            __builder2.AddAttribute(1821, "role", "status");
            __builder2.AddContent(1822, table.HiddenRowText);
            __builder2.CloseElement();
        }
    }

    /// <summary>
    /// Renders the number-display settings of a point table: a decimals field, the display-size
    /// editor and the scalar format editor.
    /// </summary>
    void RenderSection5(RenderTreeBuilder __builder2, PointTableComponentViewModel table)
    {
        __builder2.OpenElement(1827, "label");
        __builder2.AddAttribute(1828, "class", "edit-field");
        __builder2.AddContent(1829, L["Prop_Decimals"]);
        __builder2.OpenElement(1830, "input");
        // Decimals are bound as text through DecimalsText, so this section stores whatever is
        // typed; any conversion to a number is up to the view model.
        __builder2.AddAttribute(1831, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(table.DecimalsText));
        __builder2.AddAttribute(1832, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => table.DecimalsText = __value, table.DecimalsText));
        __builder2.SetUpdatesAttributeName("value");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1833, "\r\n            ");
        __builder2.OpenComponent<EditorDisplaySize>(1834);
        // The table is cast to IDisplaySizeEditing, so EditorDisplaySize edits the same table
        // object through that interface.
        __builder2.AddComponentParameter(1835, "Vm", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Lab.Desktop.Application.Presentation.Dashboard.Canvas.IDisplaySizeEditing>((Lab.Desktop.Application.Presentation.Dashboard.Canvas.IDisplaySizeEditing)(table)));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(1836, "\r\n            ");
        __builder2.OpenComponent<EditorScalarFormat>(1837);
        // Format and DurationUnit are passed in with separate change callbacks; each callback
        // writes only its own property on the table.
        __builder2.AddComponentParameter(1838, "Format", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.ScalarDisplayFormat>(table.Format));
        __builder2.AddComponentParameter(1839, "FormatChanged", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.ScalarDisplayFormat>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.ScalarDisplayFormat>(this, new global::System.Action<Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.ScalarDisplayFormat>(format => table.Format = format))));
        __builder2.AddComponentParameter(1840, "DurationUnit", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.DurationUnit>(table.DurationUnit));
        __builder2.AddComponentParameter(1841, "DurationUnitChanged", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.DurationUnit>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.DurationUnit>(this, new global::System.Action<Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.DurationUnit>(unit => table.DurationUnit = unit))));
        // FormatNotice is passed as the editor's Notice, so the message text shown there is
        // decided by the table view model.
        __builder2.AddComponentParameter(1842, "Notice", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)table.FormatNotice));
        __builder2.CloseComponent();
    }

    /// <summary>
    /// Renders two checkbox toggles on the table: one for naming each point and one for writing
    /// each unit.
    /// </summary>
    void RenderSection6(RenderTreeBuilder __builder2, PointTableComponentViewModel table)
    {
        __builder2.OpenElement(1846, "label");
        __builder2.AddAttribute(1847, "class", "edit-field edit-toggle");
        __builder2.OpenElement(1848, "input");
        __builder2.AddAttribute(1849, "type", "checkbox");
        // The checked state is read from ShowNames on each render, so the box reflects the model's
        // value rather than keeping its own.
        __builder2.AddAttribute(1850, "checked", table.ShowNames);
        __builder2.AddAttribute(1851, "aria-label", (string)L["Prop_NameEachPoint"]);
        // Only a boxed true counts as checked; a false, null or any non-boolean value in the event
        // sets ShowNames to false.
        __builder2.AddAttribute(1852, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, new global::System.Action<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(e => table.ShowNames = e.Value is true)));
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1853, "\r\n                ");
        __builder2.OpenElement(1854, "span");
        __builder2.AddContent(1855, L["Prop_NameEachPoint"]);
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1856, "\r\n            ");
        __builder2.OpenElement(1857, "label");
        __builder2.AddAttribute(1858, "class", "edit-field edit-toggle");
        __builder2.OpenElement(1859, "input");
        __builder2.AddAttribute(1860, "type", "checkbox");
        __builder2.AddAttribute(1861, "checked", table.ShowUnits);
        __builder2.AddAttribute(1862, "aria-label", (string)L["Prop_WriteEachUnit"]);
        // Same rule as the names toggle: ShowUnits becomes true only when the event value is
        // exactly true.
        __builder2.AddAttribute(1863, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, new global::System.Action<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(e => table.ShowUnits = e.Value is true)));
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1864, "\r\n                ");
        __builder2.OpenElement(1865, "span");
        __builder2.AddContent(1866, L["Prop_WriteEachUnit"]);
        __builder2.CloseElement();
        __builder2.CloseElement();
    }

    /// <summary>
    /// Unit picker for a comment timeline, built the same way as the interlock and occurrence
    /// pickers and bound to timeline.SelectedUnitId.
    /// </summary>
    void RenderSection7(RenderTreeBuilder __builder2, CommentTimelineComponentViewModel timeline)
    {
        __builder2.OpenElement(1870, "label");
        __builder2.AddAttribute(1871, "class", "edit-field");
        __builder2.AddContent(1872, L["Prop_ProcessUnit"]);
        __builder2.AddMarkupContent(1873, "\r\n                ");
        __builder2.OpenComponent<global::Lab.Desktop.Web.Components.Shared.Inputs.ComboBox<IdOption, Guid?>>(1874);
        __builder2.AddComponentParameter(1875, "Items", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<global::Lab.Desktop.Application.Presentation.Process.IdOption>>(ChoiceOptions(timeline.UnitOptions)));
        __builder2.AddComponentParameter(1876, "DisplaySelector", (object)(new global::System.Func<Lab.Desktop.Application.Presentation.Process.IdOption, string>(static o => o.Label)));
        __builder2.AddComponentParameter(1877, "ValueSelector", (object)(new global::System.Func<Lab.Desktop.Application.Presentation.Process.IdOption, global::System.Nullable<global::System.Guid>>(static o => o.Id)));
        __builder2.AddComponentParameter(1878, "Value", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::System.Guid>>(timeline.SelectedUnitId));
        __builder2.AddComponentParameter(1879, "ValueChanged", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::System.Nullable<global::System.Guid>>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Nullable<global::System.Guid>>(this, new global::System.Action<global::System.Nullable<global::System.Guid>>(id => timeline.SelectedUnitId = id))));
        __builder2.AddComponentParameter(1880, "AriaLabel", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)L["Prop_ProcessUnit"]));
        __builder2.CloseComponent();
        __builder2.CloseElement();
    }

    /// <summary>
    /// Renders the chart title field; each change from the text field assigns the new string to
    /// chart.Title.
    /// </summary>
    void RenderSection8(RenderTreeBuilder __builder2, LineChartComponentViewModel chart)
    {
        __builder2.OpenElement(1884, "label");
        __builder2.AddAttribute(1885, "class", "edit-field");
        __builder2.AddContent(1886, L["Prop_ChartTitle"]);
        __builder2.OpenComponent<global::Lab.Desktop.Web.Components.Shared.Inputs.TextField>(1887);
        __builder2.AddComponentParameter(1888, "Value", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(chart.Title));
        __builder2.AddComponentParameter(1889, "ValueChanged", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<string>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, new global::System.Action<string>(text => chart.Title = text))));
        __builder2.CloseComponent();
        __builder2.CloseElement();
    }

    /// <summary>
    /// Renders the line chart's series list: a heading, one card per series and an add button, with
    /// no notices in this section.
    /// </summary>
    void RenderSection9(RenderTreeBuilder __builder2, LineChartComponentViewModel chart)
    {
        __builder2.OpenElement(1893, "div");
        __builder2.AddAttribute(1894, "class", "edit-section-sub");
        __builder2.AddContent(1895, L["Prop_Series"]);
        __builder2.CloseElement();
        foreach (var s in chart.Series)
        {
            // 1-based series position for the card title; the first series has IndexOf 0, so it is
            // titled with 1.
            var __index = chart.Series.IndexOf(s) + 1;
            __builder2.OpenComponent<EditorPropertyCard>(1896);
            __builder2.AddComponentParameter(1897, "Title", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)SeriesTitle(s, __index)));
            __builder2.AddComponentParameter(1898, "Detail", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)Aside(SeriesTitle(s, __index), s.Address)));
            // The card swatch uses the series' ColorHex as given; the section does not check its
            // format.
            __builder2.AddComponentParameter(1899, "Swatch", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)(s.ColorHex)));
            // A hidden series gets the "is-off" class and a visible one gets null, so only hidden
            // series carry the extra class.
            __builder2.AddComponentParameter(1900, "Class", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)(s.Visible ? null : "is-off")));
            __builder2.AddComponentParameter(1901, "RemoveLabel", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)L["Prop_RemoveSeries"]));
            // Removal captures the series object, so the card always removes its own series even
            // after the list order has changed.
            __builder2.AddComponentParameter(1902, "OnRemove", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new global::System.Action(() => chart.RemoveSeries(s)))));
            __builder2.AddAttribute(1903, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
            {
                __builder3.OpenElement(1906, "div");
                __builder3.AddAttribute(1907, "class", "edit-hint");
                // The hint at the top of each card shows the name that chart.PlotName returns for
                // the series' Plot value.
                __builder3.AddContent(1908, (string)(chart.PlotName(s.Plot)));
                __builder3.CloseElement();
                __builder3.AddContent(1909, "\r\n                    ");
                __builder3.OpenComponent<EditorScalarSource>(1910);
                __builder3.AddComponentParameter(1911, "Catalogue", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<global::System.Collections.Generic.IReadOnlyList<CatalogueOption>>>(CatalogueChoices));
                __builder3.AddComponentParameter(1912, "SourceIndex", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<int>>(s.SourceIndex));
                __builder3.AddComponentParameter(1913, "Unit", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::System.Guid>>(s.UnitId));
                // As with points, no member list is given and every entry passes validation;
                // Required is true and ExtendedBridge is false for every series.
                __builder3.AddComponentParameter(1914, "Members", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<string>?>(null));
                __builder3.AddComponentParameter(1915, "Validate", (object)(new global::System.Func<string, string?>(_ => null)));
                __builder3.AddComponentParameter(1916, "SourceIndexChanged", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::System.Nullable<int>>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Nullable<int>>(this, new global::System.Action<global::System.Nullable<int>>(source => s.SourceIndex = source))));
                __builder3.AddComponentParameter(1917, "UnitChanged", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::System.Nullable<global::System.Guid>>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Nullable<global::System.Guid>>(this, new global::System.Action<global::System.Nullable<global::System.Guid>>(unit => s.UnitId = unit))));
                __builder3.AddComponentParameter(1918, "MemberChanged", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<string>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, new global::System.Action<string>(member => s.SourceMember = member))));
                __builder3.AddComponentParameter(1919, "Required", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                __builder3.AddComponentParameter(1920, "ExtendedBridge", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
                __builder3.CloseComponent();
            }
            ));
            // Keying by the series object keeps each card's state with its series when series are
            // added or removed.
            __builder2.SetKey((object)s);
            __builder2.CloseComponent();
        }
        __builder2.OpenElement(2008, "button");
        // AddSeries is called with no arguments; the new series shows as a card on the next render
        // of the panel.
        __builder2.AddAttribute(2009, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Action(() => chart.AddSeries())));
        __builder2.AddContent(2010, L["Prop_AddSeries"]);
        __builder2.CloseElement();
    }

    #endregion
}
