/*
 * Renders the part of the property panel that edits the selected canvas element, returning a
 * RenderFragment chosen by the element's view-model type: text elements, connectors (handed to
 * RenderConnectorRouting), QR codes, images and symbols. Each arm builds its markup directly on
 * the render-tree builder, and most inputs write straight back into the view-model through
 * EventCallback handlers created with the panel as receiver, so the panel re-renders after each
 * edit. Some edits also go through panel helpers such as MarkTextVariableChanged,
 * PersistImageAssetAsync, ReplaceSymbolAsync and CommitConstant. Two pieces of panel state are
 * read here: the _symbolPickerOpen flag and the _constantErrors map keyed by slot name.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using QRCoder;
using System.Collections.Generic;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Services.Logic;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Dashboard;
using Lab.Desktop.Web.Components.Shared.Inputs;
using System;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Threading;
using Timer = System.Timers.Timer;

namespace Lab.Desktop.Web.Components.Canvas;

public partial class EditorPropertyPanel : ComponentBase, IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Builds the editor fragment for the selected element, chosen by its view-model type. Order
    /// matters: the connector guard must stay ahead of the QR, image and symbol arms, so an element
    /// reporting IsConnector is routed to connector editing before any of those type patterns is
    /// tried. A TextComponentViewModel is matched first and never reaches the connector test.
    /// Anything unmatched renders nothing.
    /// </summary>
    internal RenderFragment RenderComponentEditor(ComponentViewModel cv) => cv switch
    {
        TextComponentViewModel t => b =>
        {
            // The whole text editor sits inside this one div. The live text box, the font-size
            // row, the colour label, the origin group, the Text3 row and the hint are all its
            // children, and the CloseElement at the very end of this arm closes it.
            b.OpenElement(1917, "div");
            b.AddAttribute(1918, "class", "text-field-editor");
            // Strings made only of newlines and spaces add whitespace text nodes between elements.
            // They carry no data and have no effect on any bound value.
            b.AddMarkupContent(1919, "\r\n                    ");
            // The live box is the first child of the wrapper and comes before the labelled rows.
            // It has no label of its own in this fragment.
            b.OpenComponent<EditorLiveTextBox>(1920);
            // The live box reads from RuntimeText when one exists and falls back to Text, so in
            // dynamic mode it shows the running value while edits still write back to Text.
            b.AddComponentParameter(1921, "TextProvider", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Text.Monitored.ITextProvider>(t.RuntimeText ?? t.Text));
            // Value always comes from t.Text, even when RuntimeText is the provider. The editable
            // value and the provider can therefore be two different objects for the same element.
            b.AddComponentParameter(1922, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(t.Text));
            // The two-way binding assigns Text directly. Nothing here calls Refresh or marks a
            // variable change, unlike the origin toggle further down.
            b.AddComponentParameter(1923, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.EventCallback.Factory.CreateInferred(this, __value => t.Text = __value, t.Text))));
            b.CloseComponent();
            b.AddMarkupContent(1924, "\r\n\r\n                    ");
            // The font-size row is a labelled wrapper. Its body is a ChildContent fragment with
            // its own builder b2, so the sequence numbers inside it belong to that nested fragment
            // and not to the outer one.
            b.OpenComponent<EditorPropertyRow>(1925);
            // The localizer indexer returns a LocalizedString, and the string cast uses its
            // implicit conversion to Value. The same pattern is used for every label, hint and
            // tooltip in this file.
            b.AddAttribute(1926, "Label", (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_FontSize"]);
            b.AddAttribute(1927, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((b2) =>
            {
                // The NumberField is typed on double, matching FontSize, so no conversion happens
                // between the field and the view-model.
                b2.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.NumberField>(1928);
                b2.AddComponentParameter(1929, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<double>(t.FontSize));
                // CreateInferred takes the current value as its last argument only to infer the
                // callback's type parameter. The lambda is what runs on change, so t.FontSize
                // receives whatever double the NumberField reports.
                b2.AddComponentParameter(1930, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<double>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<double>(this, Microsoft.AspNetCore.Components.EventCallback.Factory.CreateInferred(this, __value => t.FontSize = __value, t.FontSize))));
                // The size is clamped to the range 0 to 200 and shown without decimals, so 12.5
                // typed in appears as a whole number.
                b2.AddComponentParameter(1931, "Min", (object)0.0);
                b2.AddComponentParameter(1932, "Max", (object)200.0);
                b2.AddComponentParameter(1933, "Digits", (object)0);
                // The placeholder carries the unit text px. FontSize itself is stored as a bare
                // number with no unit attached.
                b2.AddComponentParameter(1934, "Placeholder", "px");
                b2.CloseComponent();
            }
            ));
            b.CloseComponent();
            b.AddMarkupContent(1935, "\r\n                    ");
            // The colour combo is wrapped in a label whose caption is the same Prop_Color string
            // that is passed to the combo as its AriaLabel.
            b.OpenElement(1936, "label");
            b.AddAttribute(1937, "class", "edit-field");
            b.AddContent(1938, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_Color"]);
            b.AddMarkupContent(1939, "\r\n                        ");
            // The combo is generic over NamedColor items and string values. ValueSelector maps
            // each item to its Hex, and Value and ValueChanged carry that Hex, so t.Color holds a
            // hex string rather than a NamedColor.
            b.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.ComboBox<Lab.Desktop.Application.Services.Logic.NamedColor, string>>(1940);
            // Text and QR colours share the same fixed list, and the combo binds on the Hex
            // string. A stored Color that matches no entry's Hex has no item to show as selected.
            b.AddComponentParameter(1941, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<Lab.Desktop.Application.Services.Logic.NamedColor>>(ComponentViewModel.ConstantColors));
            // The option text comes from ColorLabel. The OptionMark fragment below adds a swatch
            // and the entry's Name alongside it.
            b.AddComponentParameter(1942, "DisplaySelector", (object)new System.Func<Lab.Desktop.Application.Services.Logic.NamedColor, string>(ColorLabel));
            b.AddComponentParameter(1943, "ValueSelector", (object)new System.Func<Lab.Desktop.Application.Services.Logic.NamedColor, string>((Lab.Desktop.Application.Services.Logic.NamedColor c) => c.Hex));
            b.AddComponentParameter(1944, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(t.Color));
            b.AddComponentParameter(1945, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.EventCallback.Factory.CreateInferred(this, __value => t.Color = __value, t.Color))));
            b.AddAttribute(1946, "AriaLabel", (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_Color"]);
            // OptionMark is a RenderFragment<NamedColor>, a function from an item to a fragment.
            // The combo calls it once per option, with that option bound to c.
            b.AddAttribute(1947, "OptionMark", (Microsoft.AspNetCore.Components.RenderFragment<Lab.Desktop.Application.Services.Logic.NamedColor>)((c) => (b2) =>
            {
                b2.OpenElement(1948, "span");
                b2.AddAttribute(1949, "class", "cc-mark");
                // The swatch and label take their styling straight from the entry's Hex, so each
                // option previews its own colour.
                b2.AddAttribute(1950, "style", (string)($"background:{c.Hex}"));
                b2.CloseElement();
                b2.AddMarkupContent(1951, "\r\n                            ");
                b2.OpenElement(1952, "span");
                b2.AddAttribute(1953, "class", "cc-text");
                b2.AddAttribute(1954, "style", (string)($"color:{c.Hex}"));
                // AddContent with a string adds a text node, so the colour name is rendered as
                // plain text and not as markup.
                b2.AddContent(1955, c.Name);
                b2.CloseElement();
                b2.AddMarkupContent(1956, "\r\n                        ");
            }
            ));
            b.CloseComponent();
            b.CloseElement();
            b.AddMarkupContent(1957, "\r\n\r\n                    ");
            // The group role and aria-label let assistive technology announce the segmented
            // control and the toggle button together as the text origin setting.
            b.OpenElement(1958, "div");
            b.AddAttribute(1959, "class", "edit-field edit-logic");
            b.AddAttribute(1960, "role", "group");
            b.AddAttribute(1961, "aria-label", (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_TextOrigin"]);
            b.AddMarkupContent(1962, "\r\n                        ");
            // The two items below use the literal values "Static" and "Dynamic". These must match
            // the literals that the buttons and the hint compare TextMode against.
            b.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.SegmentedControl<string>>(1963);
            b.AddComponentParameter(1964, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((b2) =>
            {
                b2.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.SegmentedItem>(1965);
                // The value is boxed as object because the parameter is passed untyped. It is the
                // same string used in the comparisons further down.
                b2.AddComponentParameter(1966, "Value", (object)"Static");
                b2.AddComponentParameter(1967, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((b3) =>
                {
                    b3.AddContent(1968, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_ComponentStatic"]);
                }
                ));
                b2.CloseComponent();
                b2.AddMarkupContent(1969, "\r\n                            ");
                b2.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.SegmentedItem>(1970);
                b2.AddComponentParameter(1971, "Value", (object)"Dynamic");
                b2.AddComponentParameter(1972, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((b3) =>
                {
                    b3.AddContent(1973, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_ComponentDynamic"]);
                }
                ));
                b2.CloseComponent();
                b2.AddMarkupContent(1974, "\r\n                        ");
            }
            ));
            // TextMode is compared as a plain string throughout. Only the exact values "Static"
            // and "Dynamic" are recognised, and any other value is treated as dynamic by the
            // buttons below, since they test only for "Static".
            b.AddComponentParameter(1975, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(t.TextMode));
            // Choosing a segment assigns TextMode directly and does not call
            // MarkTextVariableChanged, whereas the two toggle buttons below do call it after
            // assigning.
            b.AddComponentParameter(1976, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.EventCallback.Factory.CreateInferred(this, __value => t.TextMode = __value, t.TextMode))));
            b.AddComponentParameter(1977, "AriaLabel", (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_TextOrigin"]);
            // Each segment also gets a small em span, at 12px, whose text comes from the mode
            // string. It is rendered in addition to the item's ChildContent.
            b.AddAttribute(1978, "OptionMark", (Microsoft.AspNetCore.Components.RenderFragment<string>)((mode) => (b2) =>
            {
                b2.OpenElement(1979, "span");
                b2.AddAttribute(1980, "class", "em");
                b2.AddAttribute(1981, "style", "font-size:12px");
                // The option label is looked up through ModeNameKey, so each mode string needs a
                // matching localisation key.
                b2.AddContent(1982, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)[ComponentViewModel.ModeNameKey(mode)]);
                b2.CloseElement();
            }
            ));
            b.CloseComponent();
            b.AddMarkupContent(1983, "\r\n                        ");
            // Example for the class and pressed state: with TextMode "Static" the button gets
            // "ui-btn ui-btn-default is-solo" and aria-pressed false. With "Dynamic" it gets
            // "logic-fab" and aria-pressed true.
            b.OpenElement(1984, "button");
            b.AddAttribute(1985, "type", "button");
            b.AddAttribute(1986, "class", (t.TextMode == "Static" ? "ui-btn ui-btn-default is-solo" : "logic-fab"));
            b.AddAttribute(1987, "aria-pressed", (t.TextMode == "Static" ? "false" : "true"));
            // Factory.Create wraps a parameterless Action as an EventCallback<MouseEventArgs>, so
            // the mouse arguments are ignored. Because the panel is the receiver, it re-renders
            // after the click and the class, pressed state and title all swap.
            b.AddAttribute(1988, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(() =>
            {
                // Flips between the two modes. A value other than "Static" always becomes
                // "Static". MarkTextVariableChanged must follow the assignment so the rest of the
                // editor sees the new origin.
                t.TextMode = t.TextMode == "Static" ? "Dynamic" : "Static";
                MarkTextVariableChanged(t);
                return;
            }
            )));
            // The tooltip states the current mode, so it reads the opposite of what a click would
            // switch to.
            b.AddAttribute(1989, "title", (string)(t.TextMode == "Static"
                        ? ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_CurrentComponentStatic"]
                        : ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_CurrentComponentDynamic"]));
            // The accessible name stays the same in both modes. The mode itself is conveyed
            // through aria-pressed.
            b.AddAttribute(1990, "aria-label", (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_Text3"]);
            // The icon is inline SVG markup. The same markup is repeated on all three buttons in
            // this arm.
            b.AddMarkupContent(1991, "<svg class=\"fx\" viewBox=\"0 0 24 24\"><path d=\"M6.5 17.5 18 6M6 14c-1.7 0-2.5-.8-2.5-2.5S4.3 9 6 9c1.7 0 2.5.8 2.5 2.5S7.7 14 6 14Z\"></path><path d=\"M14 17.5c-1.2 0-2-.6-2-1.7 0-1 .8-1.7 2.3-1.9l2.9-.3c.8-.1 1.4-.4 1.5-1.1.1-.6-.3-1.1-1.2-1.1-.8 0-1.4.6-1.5 1.5\"></path></svg>");
            b.CloseElement();
            b.AddMarkupContent(1992, "\r\n                    ");
            b.CloseElement();
            // A second row follows the origin group. It repeats the mode toggle and adds the Text3
            // label and the port link button.
            b.OpenElement(1993, "div");
            b.AddAttribute(1994, "class", "edit-field edit-continues");
            b.AddMarkupContent(1995, "\r\n                        ");
            b.OpenElement(1996, "button");
            b.AddAttribute(1997, "type", "button");
            b.AddAttribute(1998, "class", (t.TextMode == "Static" ? "ui-btn ui-btn-default is-solo" : "logic-fab"));
            b.AddAttribute(1999, "aria-pressed", (t.TextMode == "Static" ? "false" : "true"));
            // This handler is identical to the toggle above it, so both buttons have the same
            // effect on TextMode.
            b.AddAttribute(2000, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(() =>
            {
                t.TextMode = t.TextMode == "Static" ? "Dynamic" : "Static";
                MarkTextVariableChanged(t);
                return;
            }
            )));
            b.AddAttribute(2001, "title", (string)(t.TextMode == "Static"
                        ? ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_CurrentComponentStatic"]
                        : ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_CurrentComponentDynamic"]));
            b.AddAttribute(2002, "aria-label", (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_Text3"]);
            b.AddMarkupContent(2003, "<svg class=\"fx\" viewBox=\"0 0 24 24\"><path d=\"M6.5 17.5 18 6M6 14c-1.7 0-2.5-.8-2.5-2.5S4.3 9 6 9c1.7 0 2.5.8 2.5 2.5S7.7 14 6 14Z\"></path><path d=\"M14 17.5c-1.2 0-2-.6-2-1.7 0-1 .8-1.7 2.3-1.9l2.9-.3c.8-.1 1.4-.4 1.5-1.1.1-.6-.3-1.1-1.2-1.1-.8 0-1.4.6-1.5 1.5\"></path></svg>");
            b.CloseElement();
            b.AddMarkupContent(2004, "\r\n                        ");
            b.OpenElement(2005, "span");
            // This label is a fixed literal and is not looked up through the localizer, unlike the
            // other captions in this arm.
            b.AddContent(2006, "Text3(dynamic)");
            b.CloseElement();
            b.AddMarkupContent(2007, "\r\n                        ");
            // The link button's styling depends only on whether the Text3 port is linked, not on
            // TextMode.
            b.OpenElement(2008, "button");
            b.AddAttribute(2009, "type", "button");
            // The linked state is queried for the port name "Text3". That name must stay the same
            // as the one passed to PlaceSynapseOnPort below, or the pressed state and the action
            // would refer to different ports.
            b.AddAttribute(2010, "class", (t.IsLocalUpstreamLinked("Text3") ? "logic-fab is-linked" : "logic-fab"));
            // IsLocalUpstreamLinked is evaluated three times during one render, for the class,
            // aria-pressed and the title. All three reflect the same state at render time.
            b.AddAttribute(2011, "aria-pressed", (t.IsLocalUpstreamLinked("Text3") ? "true" : "false"));
            // Clicking places a synapse on the left-centre port under the name "Text3". This
            // happens whether or not that port is already linked; the tooltip only describes which
            // of the two cases applies.
            b.AddAttribute(2012, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(() => PlaceSynapseOnPort(t, "Text3", t.CenterPort(SidePort.Left)))));
            // The localised title takes one format argument, a fixed English phrase chosen by the
            // link state. That phrase is not itself localised.
            b.AddAttribute(2013, "title", (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_Text3dynamicCentreLeft", new object[]{
                                (t.IsLocalUpstreamLinked("Text3")
                                    ? "currently an internal variable — re-target a new variable"
                                    : "currently free text — make it an internal variable")}]);
            // The accessible name reuses Prop_Text3, the same key the mode toggles use. Only the
            // tooltip tells the link button apart from them.
            b.AddAttribute(2014, "aria-label", (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_Text3"]);
            b.AddMarkupContent(2015, "<svg class=\"fx\" viewBox=\"0 0 24 24\"><path d=\"M6.5 17.5 18 6M6 14c-1.7 0-2.5-.8-2.5-2.5S4.3 9 6 9c1.7 0 2.5.8 2.5 2.5S7.7 14 6 14Z\"></path><path d=\"M14 17.5c-1.2 0-2-.6-2-1.7 0-1 .8-1.7 2.3-1.9l2.9-.3c.8-.1 1.4-.4 1.5-1.1.1-.6-.3-1.1-1.2-1.1-.8 0-1.4.6-1.5 1.5\"></path></svg>");
            b.CloseElement();
            b.AddMarkupContent(2016, "\r\n                    ");
            b.CloseElement();
            b.AddMarkupContent(2017, "\r\n\r\n                    ");
            // The hint has role status, so a change in its text after a mode switch can be
            // announced by assistive technology.
            b.OpenElement(2018, "div");
            b.AddAttribute(2019, "class", "edit-hint");
            b.AddAttribute(2020, "role", "status");
            // The hint tests for "Dynamic" while the buttons test for "Static". An unexpected mode
            // value therefore shows the static hint together with the dynamic button styling.
            b.AddContent(2021, t.TextMode == "Dynamic"
                        ? ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_ComponentStillMoves"]
                        : ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_CurrentComponentStatic2"]);
            // This closes the hint div. The next CloseElement closes the text-field-editor wrapper
            // opened at the start of the arm.
            b.CloseElement();
            b.AddMarkupContent(2022, "\r\n                ");
            b.CloseElement();
        }
        ,
        _ when cv.IsConnector => RenderConnectorRouting((ConnectorViewModel)cv),
        QrCodeComponentViewModel q => b =>
        {
            // The QR editor has three parts: a hint, a plain textarea for the encoded text, and a
            // colour combo that uses the same fixed list as text elements.
            b.OpenElement(2023, "div");
            b.AddAttribute(2024, "class", "edit-hint");
            b.AddContent(2025, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_QrTheEncodedTextMayComeFromAVariableForApplicationInstructions"]);
            b.CloseElement();
            b.AddMarkupContent(2026, "\r\n                ");
            b.OpenElement(2027, "label");
            b.AddAttribute(2028, "class", "edit-field");
            b.AddContent(2029, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_Text4"]);
            b.AddMarkupContent(2030, "\r\n                    ");
            b.OpenElement(2031, "textarea");
            b.AddAttribute(2032, "class", "edit-input");
            // Three rows is only the initial visible height of the textarea. It places no limit on
            // the length of the text.
            b.AddAttribute(2033, "rows", "3");
            // The textarea value is set from q.QrText on every render, so the text shown is
            // whatever the view-model holds after the last change and refresh.
            b.AddAttribute(2034, "value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(q.QrText));
            // The ChangeEventArgs value is passed through S before it is stored in QrText.
            b.AddAttribute(2035, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, new System.Action<Microsoft.AspNetCore.Components.ChangeEventArgs>((e) =>
            {
                // Refresh is called after storing the text so the QR drawing follows the edit. The
                // onchange event fires on blur, not on every keystroke.
                q.QrText = S(e); q.Refresh();
            }
            )));
            b.AddAttribute(2036, "aria-label", (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_Text4"]);
            b.CloseElement();
            b.AddMarkupContent(2037, "\r\n                ");
            b.CloseElement();
            b.AddMarkupContent(2038, "\r\n                ");
            b.OpenElement(2039, "label");
            b.AddAttribute(2040, "class", "edit-field");
            b.AddContent(2041, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_Color"]);
            b.AddMarkupContent(2042, "\r\n                    ");
            // The combo setup mirrors the text arm: items from ComponentViewModel.ConstantColors,
            // labels from ColorLabel, and values that are Hex strings.
            b.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.ComboBox<Lab.Desktop.Application.Services.Logic.NamedColor, string>>(2043);
            b.AddComponentParameter(2044, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<Lab.Desktop.Application.Services.Logic.NamedColor>>(ComponentViewModel.ConstantColors));
            b.AddComponentParameter(2045, "DisplaySelector", (object)new System.Func<Lab.Desktop.Application.Services.Logic.NamedColor, string>(ColorLabel));
            b.AddComponentParameter(2046, "ValueSelector", (object)new System.Func<Lab.Desktop.Application.Services.Logic.NamedColor, string>((Lab.Desktop.Application.Services.Logic.NamedColor c) => c.Hex));
            b.AddComponentParameter(2047, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(q.Color));
            // Unlike the textarea above, choosing a colour assigns q.Color without calling
            // q.Refresh.
            b.AddComponentParameter(2048, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.EventCallback.Factory.CreateInferred(this, __value => q.Color = __value, q.Color))));
            b.AddAttribute(2049, "AriaLabel", (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_Color"]);
            b.AddAttribute(2050, "OptionMark", (Microsoft.AspNetCore.Components.RenderFragment<Lab.Desktop.Application.Services.Logic.NamedColor>)((c) => (b2) =>
            {
                b2.OpenElement(2051, "span");
                b2.AddAttribute(2052, "class", "cc-mark");
                b2.AddAttribute(2053, "style", (string)($"background:{c.Hex}"));
                b2.CloseElement();
                b2.AddMarkupContent(2054, "\r\n                            ");
                b2.OpenElement(2055, "span");
                b2.AddAttribute(2056, "class", "cc-text");
                b2.AddAttribute(2057, "style", (string)($"color:{c.Hex}"));
                b2.AddContent(2058, c.Name);
                b2.CloseElement();
                b2.AddMarkupContent(2059, "\r\n                        ");
            }
            ));
            // This closes the colour combo, and the following CloseElement closes its label. That
            // label is the last element of the QR arm.
            b.CloseComponent();
            b.CloseElement();
        }
        ,
        ImageComponentViewModel img => b =>
        {
            // The image editor runs top to bottom: a hint, the image picker, the origin switch
            // with a hint that depends on the mode, the variable picker with its reading, and the
            // fit combo.
            b.OpenElement(2699, "div");
            b.AddAttribute(2700, "class", "edit-hint");
            b.AddContent(2701, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_TheImagePermissionAndActiveLevelAreObservedFromTheir"]);
            b.CloseElement();
            b.AddMarkupContent(2702, "\r\n                ");
            b.OpenComponent<Lab.Desktop.Web.Components.Dashboard.CanvasImagePicker>(2703);
            // The picker gets img.Path and reports changes through two separate callbacks, one for
            // the path and one for the asset id. The asset id handler does no rebuild, marking or
            // persisting.
            b.AddComponentParameter(2704, "ImagePath", (object?)(img.Path));
            // Order matters in this handler. The path is set first, with null stored as empty. The
            // databinding is then rebuilt from that path and the change is marked. Persisting the
            // asset is awaited next, and only after that completes is the panel notified, so it
            // never shows a path that has not been saved.
            b.AddComponentParameter(2705, "ImagePathChanged", (object?)(EventCallback.Factory.Create<string?>(this, async (path) =>
            {
                img.Path = path ?? string.Empty;
                img.RebuildImageDatabinding();
                MarkImageVariableChanged(img);
                // The panel is the receiver and the handler is async, so the panel re-renders when
                // the handler first yields and again when its task completes. One render can
                // therefore show the new path before the persist has finished.
                await PersistImageAssetAsync(img);
                img.NotifyForPanel();
            }
            )));
            // A null asset id is stored as Guid.Empty rather than left as null.
            b.AddComponentParameter(2698, "AssetIdChanged", (object?)(EventCallback.Factory.Create<Guid?>(this, (Guid? id) => img.AssetId = id ?? Guid.Empty)));
            b.CloseComponent();
            b.AddMarkupContent(2706, "\r\n            ");
            b.OpenElement(2707, "div");
            b.AddAttribute(2708, "class", "edit-field");
            b.AddAttribute(2709, "role", "group");
            b.AddAttribute(2710, "aria-label", (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_ImageOrigin"]);
            b.AddMarkupContent(2711, "\r\n                ");
            // The segmented control here is driven by a boolean, not a stored string. It converts
            // IsVariableMode to "Static" or "Dynamic" for display and converts back on change.
            b.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.SegmentedControl<string>>(2712);
            b.AddAttribute(2713, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((b2) =>
            {
                b2.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.SegmentedItem>(2714);
                b2.AddComponentParameter(2715, "Value", (object?)("Static"));
                b2.AddComponentParameter(2716, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((b3) =>
                {
                    b3.AddContent(2717, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_Static"]);
                }
                ));
                b2.CloseComponent();
                b2.AddMarkupContent(2718, "\r\n                    ");
                b2.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.SegmentedItem>(2719);
                b2.AddComponentParameter(2720, "Value", (object?)("Dynamic"));
                b2.AddComponentParameter(2721, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((b3) =>
                {
                    b3.AddContent(2722, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_Dynamic"]);
                }
                ));
                b2.CloseComponent();
                b2.AddMarkupContent(2723, "\r\n                ");
            }
            ));
            // The control shows the boolean IsVariableMode as one of two strings.
            // SetImageVariableMode receives true only for the exact string "Dynamic".
            b.AddComponentParameter(2724, "Value", (object?)((img.IsVariableMode ? "Dynamic" : "Static")));
            // Example: choosing the "Static" segment passes false to SetImageVariableMode, and
            // choosing "Dynamic" passes true. Any other string would also pass false.
            b.AddComponentParameter(2725, "ValueChanged", (object?)(EventCallback.Factory.Create<string>(this, EventCallback.Factory.CreateInferred(this, __value => SetImageVariableMode(img, __value == "Dynamic"), img.IsVariableMode ? "Dynamic" : "Static"))));
            b.AddComponentParameter(2726, "AriaLabel", (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_ImageOrigin"]);
            b.CloseComponent();
            b.CloseElement();
            b.AddMarkupContent(2727, "\r\n\r\n            ");
            b.OpenElement(2728, "div");
            b.AddAttribute(2729, "class", "edit-hint");
            b.AddAttribute(2730, "role", "status");
            // The hint switches on IsVariableMode, which is the same flag that feeds the segmented
            // control above, so the hint and the control always agree.
            b.AddContent(2731, img.IsVariableMode
                        ? ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_ImageImageVariable"]
                        : ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_TheFileShownIsFixedDesign"]);
            b.CloseElement();
            b.AddMarkupContent(2732, "\r\n            ");
            // The variable picker and the address reading are rendered in both modes. Only the
            // hint above changes with IsVariableMode.
            b.OpenElement(2733, "label");
            b.AddAttribute(2734, "class", "edit-field");
            b.AddContent(2735, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_FromImageVariableTheLogicLivesInTheVariable"]);
            b.AddMarkupContent(2736, "\r\n                ");
            b.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.ComboBox<Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.VariableBindChoice, string>>(2737);
            // The items come from img.ImageVariables. Each VariableBindChoice shows its Display
            // text and binds its Value, which is the string stored in VariableAddress.
            b.AddComponentParameter(2738, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.VariableBindChoice>>(img.ImageVariables));
            b.AddComponentParameter(2739, "DisplaySelector", (object)new System.Func<Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.VariableBindChoice, string>(x => x.Display));
            b.AddComponentParameter(2740, "ValueSelector", (object)new System.Func<Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.VariableBindChoice, string>(x => x.Value));
            // The current address selects the matching choice. The same VariableAddress also feeds
            // the reading below, so the picker and the reading show the same binding.
            b.AddComponentParameter(2741, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(img.VariableAddress));
            // Choosing a variable assigns VariableAddress directly, without calling
            // MarkImageVariableChanged as the path handler does.
            b.AddComponentParameter(2742, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.EventCallback.Factory.CreateInferred(this, __value => img.VariableAddress = __value, img.VariableAddress))));
            b.AddComponentParameter(2743, "AriaLabel", (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_FromImageVariableTheLogicLivesInTheVariable"]);
            b.CloseComponent();
            b.CloseElement();
            b.AddMarkupContent(2744, "\r\n            ");
            // EditorAddressReading gets the chosen address and is told to present it as Image. It
            // is rebuilt on every render from the current VariableAddress.
            b.OpenComponent<EditorAddressReading>(2745);
            b.AddComponentParameter(2746, "Address", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(img.VariableAddress));
            b.AddComponentParameter(2747, "Presents", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Lab.Desktop.Domain.Features.Process.Primitives.ApplicationDataType?>(Lab.Desktop.Domain.Features.Process.Primitives.ApplicationDataType.Image));
            // The reading gets the current image path so that the asset can be shown alongside the
            // address, which is typed as Image.
            b.AddComponentParameter(2748, "AssetPath", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(img.CurrentImagePath));
            b.CloseComponent();
            b.AddMarkupContent(2749, "\r\n            ");
            b.OpenElement(2750, "label");
            b.AddAttribute(2751, "class", "edit-field");
            b.AddContent(2752, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_Fit"]);
            b.AddMarkupContent(2753, "\r\n                ");
            // The fit combo works on plain strings. Each item from StretchOptions is both the
            // displayed option, via FitName, and the stored value.
            b.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.ComboBox<string, string>>(2754);
            b.AddComponentParameter(2755, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<string>>(img.StretchOptions));
            b.AddComponentParameter(2756, "DisplaySelector", (object)new System.Func<string, string>(FitName));
            // The identity selector means the value bound to Stretch is exactly the option string,
            // with no mapping in between.
            b.AddComponentParameter(2757, "ValueSelector", (object)new System.Func<string, string>(x => x));
            b.AddComponentParameter(2758, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(img.Stretch));
            // Stretch stores the raw option string. FitName and FitMark only change how each
            // option is displayed.
            b.AddComponentParameter(2759, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.EventCallback.Factory.CreateInferred(this, __value => img.Stretch = __value, img.Stretch))));
            b.AddComponentParameter(2760, "AriaLabel", (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_Fit"]);
            // The fit options' OptionMark shows FitMark for each mode string next to the option.
            b.AddAttribute(2761, "OptionMark",
            (Microsoft.AspNetCore.Components.RenderFragment<string>)((mode) => (b2) =>
            {
                // Sequence number 1 is safe here because it is local to this fragment's own
                // builder.
                b2.AddContent(1, FitMark(mode));
            }));
            b.CloseComponent();
            b.CloseElement();
        }
        ,
        SymbolComponentViewModel svg => b =>
        {
            // The symbol editor shows an identity block with a preview, name and origin, a button
            // that opens the picker, the optional gallery and message, and then one block per
            // asset slot.
            b.OpenElement(2762, "div");
            b.AddAttribute(2763, "class", "editor-symbol-identity");
            b.AddMarkupContent(2764, "\r\n                ");
            b.OpenComponent<Lab.Desktop.Web.Components.Dashboard.SymbolPreview>(2765);
            // The preview renders svg.CurrentSvg. After a replacement it follows the new symbol on
            // the next render.
            b.AddComponentParameter(2766, "Svg", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(svg.CurrentSvg));
            b.CloseComponent();
            b.AddMarkupContent(2767, "\r\n                ");
            b.OpenElement(2768, "div");
            b.AddAttribute(2769, "class", "editor-symbol-identity-text");
            b.AddMarkupContent(2770, "\r\n                    ");
            b.OpenElement(2771, "strong");
            b.AddContent(2772, svg.CurrentName);
            b.CloseElement();
            b.AddMarkupContent(2773, "\r\n                    ");
            b.OpenElement(2774, "span");
            // The origin line under the name comes from SymbolOriginLabel for this symbol element.
            b.AddContent(2775, SymbolOriginLabel(svg));
            b.CloseElement();
            b.AddMarkupContent(2776, "\r\n                ");
            b.CloseElement();
            b.AddMarkupContent(2777, "\r\n            ");
            b.CloseElement();
            b.AddMarkupContent(2778, "\r\n\r\n            ");
            b.OpenElement(2779, "button");
            b.AddAttribute(2780, "type", "button");
            b.AddAttribute(2781, "class", "ui-btn ui-btn-default editor-symbol-change");
            // The picker flag is a field of the panel, not of the symbol, so its open or closed
            // state carries over when a different symbol element is selected.
            b.AddAttribute(2782, "aria-expanded", (string)(_symbolPickerOpen ? "true" : "false"));
            // ToggleSymbolPicker is passed as a method group. The panel re-renders after it runs,
            // so aria-expanded and the button text follow the new flag.
            b.AddAttribute(2783, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleSymbolPicker));
            // The caption inverts with the flag. While the picker is closed it offers to change
            // the symbol, and while it is open it offers to keep the current one.
            b.AddContent(2784, (string)(_symbolPickerOpen ? ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_KeepThisSymbol"] : ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_ChangeSymbol"]));
            b.CloseElement();
            b.AddMarkupContent(2785, "\r\n            ");
            // The gallery and its hint exist only while the picker is open. The sequence numbers
            // inside this block stay the same on every render, so the renderer can insert or
            // remove the block as a unit when the flag changes.
            if (_symbolPickerOpen)
            {
                b.AddMarkupContent(2786, "\r\n                ");
                b.OpenElement(2787, "div");
                b.AddAttribute(2788, "class", "edit-hint");
                b.AddContent(2789, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_OnlyTheDrawingChangesPositionSizeOrientation"]);
                b.CloseElement();
                b.AddMarkupContent(2790, "\r\n                ");
                b.OpenComponent<Lab.Desktop.Web.Components.Dashboard.SymbolGallery>(2791);
                // The gallery lists svg.AvailableSymbols and is told whether the user library is
                // unavailable, so it can show that state next to the items it does have.
                b.AddComponentParameter(2792, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols.SymbolCatalogItem>>(svg.AvailableSymbols));
                b.AddComponentParameter(2793, "UserLibraryUnavailable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(svg.SymbolLibraryUnavailable));
                // SelectedReference marks the symbol currently in use within the gallery.
                b.AddComponentParameter(2794, "SelectedReference", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(svg.Reference));
                // Choosing a symbol from the gallery goes through ReplaceSymbolAsync. Per the hint
                // shown above the gallery, only the drawing changes.
                b.AddComponentParameter(2795, "SelectedReferenceChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, (string reference) => ReplaceSymbolAsync(svg, reference))));
                // Compact is always true here, so the gallery is always shown in its compact form
                // inside the panel.
                b.AddComponentParameter(2796, "Compact", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                b.CloseComponent();
                b.AddMarkupContent(2797, "\r\n            ");
            }
            b.AddMarkupContent(2798, "\r\n\r\n            ");
            // The message is shown only when it contains more than whitespace.
            if (!string.IsNullOrWhiteSpace(svg.ResolutionMessage))
            {
                b.AddMarkupContent(2799, "\r\n                ");
                b.OpenElement(2800, "div");
                b.AddAttribute(2801, "class", "edit-hint");
                b.AddAttribute(2802, "role", "status");
                b.AddContent(2803, svg.ResolutionMessage);
                b.CloseElement();
                b.AddMarkupContent(2804, "\r\n            ");
            }
            b.AddMarkupContent(2805, "\r\n\r\n            ");
            // With no slots, this hint is the only slot content, because the foreach loop below
            // renders nothing.
            if (svg.AssetSlots.Count == 0)
            {
                b.AddMarkupContent(2806, "\r\n                ");
                b.OpenElement(2807, "div");
                b.AddAttribute(2808, "class", "edit-hint");
                b.AddContent(2809, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_ThisSymbolDeclaresNoDynamicInputs"]);
                b.CloseElement();
                b.AddMarkupContent(2810, "\r\n            ");
            }
            b.AddMarkupContent(2811, "\r\n\r\n            ");
            // Every iteration reuses the same sequence numbers and no key is set. Slot blocks are
            // therefore matched to the previous render by position in AssetSlots, not by slot
            // name.
            foreach (var slot in svg.AssetSlots)
            {
                b.AddMarkupContent(2812, "\r\n                ");
                // The expected value type is derived from the slot kind. It selects both the
                // fixed-value editor and the address suggestions, so both always agree for a given
                // slot.
                var want = SymbolSlotContract.ValueType(slot.Kind);
                // Each slot is in exactly one of two modes, fixed value or address. The two
                // buttons below show complementary pressed states from this one flag.
                var fixedSelected = svg.UsesFixedValue(slot.Name);
                b.AddMarkupContent(2813, "\r\n                ");
                b.OpenElement(2814, "div");
                b.AddAttribute(2815, "class", "edit-field symbol-slot");
                b.AddMarkupContent(2816, "\r\n                    ");
                b.OpenElement(2817, "div");
                b.AddAttribute(2818, "class", "symbol-slot-head");
                b.AddMarkupContent(2819, "\r\n                        ");
                b.OpenElement(2820, "span");
                b.AddAttribute(2821, "class", "symbol-slot-name");
                // The tooltip joins the slot's ElementId and the effect name for its Kind with a
                // middle dot, while the visible text is the slot name.
                b.AddAttribute(2822, "title", (string)(slot.ElementId + " · " + EffectName(slot.Kind)));
                b.AddContent(2823, slot.Name);
                b.CloseElement();
                b.AddMarkupContent(2824, "\r\n                        ");
                b.OpenElement(2825, "span");
                b.AddAttribute(2826, "class", "symbol-slot-expects");
                // The expectation text from SymbolSlotContract.Describe is also reused as the
                // placeholder of the number input below.
                b.AddContent(2827, SymbolSlotContract.Describe(slot, Words, Vocabulary, Separator));
                b.CloseElement();
                b.AddMarkupContent(2828, "\r\n                    ");
                b.CloseElement();
                b.AddMarkupContent(2829, "\r\n                    ");
                b.AddMarkupContent(2830, "\r\n                        ");
                b.OpenElement(2831, "div");
                b.AddAttribute(2832, "class", "symbol-slot-source");
                b.AddAttribute(2833, "role", "group");
                // The group's accessible name is the Prop_SlotSource string formatted with the
                // slot name, so each slot's pair of buttons is announced separately.
                b.AddAttribute(2834, "aria-label", (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_SlotSource", new object[]{slot.Name}]);
                b.AddMarkupContent(2835, "\r\n                            ");
                b.OpenElement(2836, "button");
                b.AddAttribute(2837, "type", "button");
                // Concatenating null adds nothing, so only the active source button gets the
                // is-selected class.
                b.AddAttribute(2838, "class", "ui-btn ui-btn-default" + (fixedSelected ? null : " is-selected"));
                // The Address button is pressed exactly when the fixed-value flag is false.
                b.AddAttribute(2839, "aria-pressed", fixedSelected ? "false" : "true");
                // A C# foreach creates a fresh slot variable on each iteration, so each lambda
                // captures its own slot and clicking acts on that slot only.
                b.AddAttribute(2840, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SelectSlotAddress(svg, slot)));
                b.AddContent(2841, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_Address"]);
                b.CloseElement();
                b.AddMarkupContent(2842, "\r\n                            ");
                b.OpenElement(2843, "button");
                b.AddAttribute(2844, "type", "button");
                // Example: with fixedSelected true, this button's class is "ui-btn ui-btn-default
                // is-selected" and the Address button's class is "ui-btn ui-btn-default".
                b.AddAttribute(2845, "class", "ui-btn ui-btn-default" + (fixedSelected ? " is-selected" : null));
                b.AddAttribute(2846, "aria-pressed", fixedSelected ? "true" : "false");
                b.AddAttribute(2847, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SelectSlotFixedValue(svg, slot)));
                b.AddContent(2848, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_FixedValue"]);
                b.CloseElement();
                b.AddMarkupContent(2849, "\r\n                        ");
                b.CloseElement();
                b.AddMarkupContent(2850, "\r\n                    ");
                // In fixed mode the editor is chosen by the expected type: a switch for Boolean,
                // an editable colour combo for Color, a decimal input for Number, and a plain text
                // input for anything else.
                if (fixedSelected)
                {
                    // The chain tests the types in order and ends in an unconditional else, so
                    // every type of slot gets exactly one constant editor.
                    if (want == ApplicationDataType.Boolean)
                    {
                        b.AddMarkupContent(2851, "\r\n                        ");
                        b.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.Switch>(2852);
                        // The switch value is parsed from the stored constant text, and the toggle
                        // writes it back through BooleanText. The stored form therefore always
                        // stays text, even for boolean slots.
                        b.AddComponentParameter(2853, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(IsOn(ConstantText(svg, slot))));
                        // The switch's accessible name is the raw slot name, unlike the other
                        // constant editors, which format Prop_SlotValue with it.
                        b.AddComponentParameter(2854, "AriaLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(slot.Name));
                        // The visible label is BooleanText of the current state, the same function
                        // used to write the value back, so the label matches the text that a
                        // toggle would store.
                        b.AddComponentParameter(2855, "Label", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(BooleanText(IsOn(ConstantText(svg, slot)))));
                        // The new boolean is turned into text with BooleanText before it reaches
                        // CommitConstant.
                        b.AddComponentParameter(2856, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<bool>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, (bool on) => CommitConstant(svg, slot, BooleanText(on)))));
                        b.CloseComponent();
                        b.AddMarkupContent(2857, "\r\n                    ");
                    }
                    else if (want == ApplicationDataType.Color)
                    {
                        // Colour constants are stored as the same text that the combo's value
                        // holds.
                        b.AddMarkupContent(2858, "\r\n                        ");
                        b.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.ComboBox<Lab.Desktop.Application.Services.Logic.NamedColor, string>>(2859);
                        // The items come from SymbolComponentViewModel.ConstantColors, while the
                        // text and QR arms use ComponentViewModel.ConstantColors.
                        b.AddComponentParameter(2860, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<Lab.Desktop.Application.Services.Logic.NamedColor>>(SymbolComponentViewModel.ConstantColors));
                        // The colour combo is editable, so a hex value outside the named list can
                        // be entered. It is committed on blur, and the placeholder shows the
                        // expected #RRGGBB form.
                        b.AddComponentParameter(2861, "Editable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                        // The labels come from ConstantColorLabel rather than the ColorLabel used
                        // by the text and QR arms.
                        b.AddComponentParameter(2862, "DisplaySelector", (object)new System.Func<Lab.Desktop.Application.Services.Logic.NamedColor, string>(ConstantColorLabel));
                        b.AddComponentParameter(2863, "ValueSelector", (object)new System.Func<Lab.Desktop.Application.Services.Logic.NamedColor, string>((Lab.Desktop.Application.Services.Logic.NamedColor color) => color.Hex));
                        b.AddComponentParameter(2864, "Placeholder", "#RRGGBB");
                        b.AddComponentParameter(2865, "CommitOnBlur", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                        b.AddComponentParameter(2866, "AriaLabel", (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_SlotValue", new object[]{slot.Name}]);
                        // The value shown is the stored constant text, and ValueChanged passes the
                        // new string to CommitConstant unchanged.
                        b.AddComponentParameter(2867, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ConstantText(svg, slot)));
                        b.AddComponentParameter(2868, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, (string value) => CommitConstant(svg, slot, value))));
                        b.CloseComponent();
                        b.AddMarkupContent(2869, "\r\n                    ");
                    }
                    else if (want == ApplicationDataType.Number)
                    {
                        b.AddMarkupContent(2870, "\r\n                        ");
                        // The input has no type attribute, so it is a plain text input. The
                        // decimal inputmode only suggests a numeric on-screen keyboard and does
                        // not restrict the characters that can be typed.
                        b.OpenElement(2871, "input");
                        b.AddAttribute(2872, "inputmode", "decimal");
                        // The min and max attributes only hint the browser. The entered text is
                        // still committed through Taken and CommitConstant.
                        b.AddAttribute(2873, "min", (string)(RangeMin(slot)));
                        b.AddAttribute(2874, "max", (string)(RangeMax(slot)));
                        b.AddAttribute(2875, "aria-label", (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_SlotValue", new object[]{slot.Name}]);
                        // The placeholder repeats the slot's expectation text, so the expected
                        // range or form shows while the field is empty.
                        b.AddAttribute(2876, "placeholder", SymbolSlotContract.Describe(slot, Words, Vocabulary, Separator));
                        // The constant is passed through Shown before display, and the typed input
                        // goes through Taken before it is stored. Any change to one of these must
                        // keep the two in step.
                        b.AddAttribute(2877, "value", Shown(ConstantText(svg, slot)));
                        // On commit, usually when focus leaves the input or Enter is pressed, the
                        // raw value goes through S and then Taken, and the result is passed to
                        // CommitConstant.
                        b.AddAttribute(2878, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) => CommitConstant(svg, slot, Taken(S(e)))));
                        b.CloseElement();
                        b.AddMarkupContent(2879, "\r\n                    ");
                    }
                    else
                    {
                        // Any other expected type gets a free-text input with no conversion
                        // between the stored text and what is displayed.
                        b.AddMarkupContent(2880, "\r\n                        ");
                        b.OpenElement(2881, "input");
                        b.AddAttribute(2882, "aria-label", (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_SlotValue", new object[]{slot.Name}]);
                        b.AddAttribute(2883, "placeholder", (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_Text2"]);
                        b.AddAttribute(2884, "value", ConstantText(svg, slot));
                        // The text from S is committed as is, with no Taken step.
                        b.AddAttribute(2885, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) => CommitConstant(svg, slot, S(e))));
                        b.CloseElement();
                        b.AddMarkupContent(2886, "\r\n                    ");
                    }
                }
                else
                {
                    // In address mode the slot gets an editable suggestion combo followed by a
                    // reading of the bound address.
                    b.AddMarkupContent(2887, "\r\n                        ");
                    b.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.ComboBox<Lab.Desktop.Application.Presentation.Logic.AddressSuggestion, string>>(2888);
                    // Suggestions are filtered by the expected type and capped at
                    // MaxAddressSuggestions. The combo is editable, so an address that is not in
                    // the list can still be committed on blur.
                    b.AddComponentParameter(2889, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<Lab.Desktop.Application.Presentation.Logic.AddressSuggestion>>(Suggest(want)));
                    b.AddComponentParameter(2890, "Editable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    // Both the display text and the value are the suggestion's Address, so the
                    // text shown in the field is exactly the address that gets stored.
                    b.AddComponentParameter(2891, "DisplaySelector", (object)new System.Func<Lab.Desktop.Application.Presentation.Logic.AddressSuggestion, string>((Lab.Desktop.Application.Presentation.Logic.AddressSuggestion s) => s.Address));
                    b.AddComponentParameter(2892, "ValueSelector", (object)new System.Func<Lab.Desktop.Application.Presentation.Logic.AddressSuggestion, string>((Lab.Desktop.Application.Presentation.Logic.AddressSuggestion s) => s.Address));
                    b.AddComponentParameter(2893, "OptionGlyph", (object)new System.Func<Lab.Desktop.Application.Presentation.Logic.AddressSuggestion, string>((Lab.Desktop.Application.Presentation.Logic.AddressSuggestion s) => s.Glyph));
                    // Each option also gets a glyph and a tooltip with its type name, taken from
                    // the suggestion.
                    b.AddComponentParameter(2894, "OptionTooltip", (object)new System.Func<Lab.Desktop.Application.Presentation.Logic.AddressSuggestion, string>((Lab.Desktop.Application.Presentation.Logic.AddressSuggestion s) => s.TypeName));
                    b.AddComponentParameter(2895, "MaxOptions", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(MaxAddressSuggestions));
                    b.AddComponentParameter(2896, "AriaLabel", (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_SlotAddress", new object[]{slot.Name}]);
                    b.AddComponentParameter(2897, "Placeholder", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_Address2"]));
                    b.AddComponentParameter(2898, "CommitOnBlur", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    // The value is read back by slot name through GetSlotAddress. The reading
                    // below uses the same call, so both show the same address.
                    b.AddComponentParameter(2899, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(svg.GetSlotAddress(slot.Name)));
                    // Addresses are stored per slot name, so two slots with the same name would
                    // share one address.
                    b.AddComponentParameter(2900, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, (string a) => svg.SetSlotAddress(slot.Name, a))));
                    b.CloseComponent();
                    b.AddMarkupContent(2901, "\r\n                        ");
                    // The reading is told to present the expected type of this slot, the same want
                    // used for the suggestions.
                    b.OpenComponent<EditorAddressReading>(2902);
                    b.AddComponentParameter(2903, "Address", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(svg.GetSlotAddress(slot.Name)));
                    b.AddComponentParameter(2904, "Presents", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Lab.Desktop.Domain.Features.Process.Primitives.ApplicationDataType?>(want));
                    b.CloseComponent();
                    b.AddMarkupContent(2905, "\r\n                        ");
                    // Direct colour slots get an extra hint about what kind of address to bind.
                    if (IsDirectColorSlot(slot))
                    {
                        // The hint is a span inside the slot block and appears only in address
                        // mode, because this branch runs only when fixedSelected is false.
                        b.AddMarkupContent(2906, "\r\n                            ");
                        b.OpenElement(2907, "span");
                        b.AddAttribute(2908, "class", "edit-hint");
                        b.AddContent(2909, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_BindAnAssetsColorsAddressOrAColorOutputVaria"]);
                        b.CloseElement();
                        b.AddMarkupContent(2910, "\r\n                        ");
                    }
                    b.AddMarkupContent(2911, "\r\n                    ");
                }
                b.AddMarkupContent(2912, "\r\n                    ");
                // Errors are keyed by slot name and shown under the matching slot whichever source
                // mode is active.
                if (_constantErrors.TryGetValue(slot.Name, out var constantError))
                {
                    // The error text comes from _constantErrors for this slot name and is rendered
                    // with role alert, so it is announced when it appears.
                    b.AddMarkupContent(2913, "\r\n                        ");
                    b.OpenElement(2914, "div");
                    b.AddAttribute(2915, "class", "editor-field-error");
                    b.AddAttribute(2916, "role", "alert");
                    b.AddContent(2917, constantError);
                    b.CloseElement();
                    b.AddMarkupContent(2918, "\r\n                    ");
                }
                b.AddMarkupContent(2919, "\r\n                ");
                // This closes the slot block. The next iteration opens a new one with the same
                // structure.
                b.CloseElement();
                b.AddMarkupContent(2920, "\r\n            ");
            }
            // This trailing whitespace follows the last slot block, or the empty-slots hint when
            // there are no slots.
            b.AddMarkupContent(2921, "\r\n        ");
        }
        ,
        _ => _ => { }
    };
}
