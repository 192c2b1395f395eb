/*
 * Renders the property editor for a categorical chart view model in three sections: the chart
 * title, the category rows with their ordering, and value formatting. Every input writes straight
 * back into the Chart parameter through event callbacks created with this component as receiver,
 * so each edit re-renders the editor from the updated view model. Each category row becomes a
 * keyed card with an address combo box fed by Suggestions, a name field, and a colour picker
 * paired with a hex field. The card's title and detail come from CategoryTitle and
 * CategoryAddress. Both colour inputs go through SetInk, which shares the _inkRevisions counters
 * with InkKey so the colour row can be rebuilt when the stored colour differs from what was typed.
 */
#pragma warning disable 1591

namespace Lab.Desktop.Web.Components.Canvas
{
    using global::System;
    using global::System.Runtime.CompilerServices;
    using global::System.Threading.Tasks;
    using global::System.Collections.Generic;
    using global::Microsoft.AspNetCore.Components;
    using global::Microsoft.AspNetCore.Components.Rendering;
    using global::Microsoft.AspNetCore.Components.Web;
    using global::Microsoft.Extensions.Localization;
    using global::Lab.Desktop.Web.Resources;
    using global::Lab.Desktop.Application.Presentation.Logic;
    using global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

    /// <summary>
    /// Holds no chart state of its own apart from the per-row colour revision counters; Chart must
    /// be set before the first render, because every section reads it directly.
    /// </summary>
    public class EditorCategoricalChart : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        /// <summary>
        /// The integer given to each builder call is a sequence number that the renderer's diff
        /// uses to match frames between renders. Numbers inside the category loop repeat for every
        /// row, so rows are told apart only by the keys set on the card and the colour row.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<EditorPropertySection>
            (0);
            // The localizer indexer returns a LocalizedString, which the TypeCheck<string> wrapper
            // turns into its string value.
            __builder.AddComponentParameter(1, "Title", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(L["Categories_ContentSection"]));
            __builder.AddAttribute(2, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenElement(3, "label");
                __builder2.AddAttribute(4, "class", "edit-field");
                __builder2.AddContent(5, L["Categories_ChartTitle"]);
                __builder2.OpenComponent<global::Lab.Desktop.Web.Components.Shared.Inputs.TextField>(6);
                __builder2.AddComponentParameter(7, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Chart.Title));
                // Creating the callback with this as receiver makes the component re-render after
                // the handler assigns Chart.Title, so the field and anything derived from the
                // title refresh together.
                __builder2.AddComponentParameter(8, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, text =>
                {
                    Chart.Title = text;
                })));
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(9, "\r\n\r\n");
            __builder.OpenComponent<EditorPropertySection>
            (10);
            __builder.AddComponentParameter(11, "Title", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(L["Categories_Section"]));
            __builder.AddAttribute(12, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenElement(13, "div");
                __builder2.AddAttribute(14, "class", "edit-section-sub");
                __builder2.AddContent(15, L["Categories_Points"]);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(16, "\r\n    ");
                __builder2.OpenElement(17, "div");
                __builder2.AddAttribute(18, "class", "edit-hint");
                __builder2.AddContent(19, L["Categories_Hint"]);
                __builder2.CloseElement();
                // Each pass gets its own captured variable, so every lambda below acts on its own
                // row and not on the last one in the list.
                foreach (var captured in Chart.Categories)
                {
                // The ordinal is 1-based and found by a linear IndexOf on every row. If the same
                // row object appears twice, both copies get the first position's number.
                var ordinal = Chart.Categories.IndexOf(captured) + 1;
                var label = CategoryTitle(captured, ordinal);
                // The detail is null when it would only repeat the title, so the card shows the
                // address once.
                var point = CategoryAddress(captured, ordinal);
                // All cards share sequence 20; SetKey(captured) further down is what lets the diff
                // keep each card instance attached to its own row.
                __builder2.OpenComponent<EditorPropertyCard>(20);
                __builder2.AddComponentParameter(21, "Title", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(label));
                __builder2.AddComponentParameter(22, "Detail", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(point));
                // The swatch gets the raw ColorHex, which can be empty, whereas the colour picker
                // further down gets the Ink fallback.
                __builder2.AddComponentParameter(23, "Swatch", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(captured.ColorHex));
                __builder2.AddComponentParameter(24, "RemoveLabel", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(L["Categories_Remove"]));
                __builder2.AddComponentParameter(25, "OnRemove", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => {
                        // Removing goes through the view model, and the re-render that follows
                        // drops the card whose key is no longer in Categories.
                        Chart.RemoveCategory(captured);
                    })));
                __builder2.AddAttribute(26, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenElement(27, "div");
                    __builder3.AddAttribute(28, "class", "edit-row");
                    // Editable lets the user type an address that is not in Suggestions. Display
                    // and value both use the suggestion's Address, so picking an option writes
                    // that address string into the row.
                    __builder3.OpenComponent<global::Lab.Desktop.Web.Components.Shared.Inputs.ComboBox<AddressSuggestion, string>>(29);
                    __builder3.AddComponentParameter(30, "Items", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<AddressSuggestion>>(Suggestions));
                    __builder3.AddComponentParameter(31, "Editable", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    __builder3.AddComponentParameter(32, "DisplaySelector", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Func<AddressSuggestion, string>>(s => s.Address));
                    __builder3.AddComponentParameter(33, "ValueSelector", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Func<AddressSuggestion, string>>(s => s.Address));
                    __builder3.AddComponentParameter(34, "OptionGlyph", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Func<AddressSuggestion, string>>(s => s.Glyph));
                    __builder3.AddComponentParameter(35, "OptionTooltip", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Func<AddressSuggestion, string>>(s => s.TypeName));
                    // The limit is passed through unchanged, and its default is 0 when the parent
                    // does not set it.
                    __builder3.AddComponentParameter(36, "MaxOptions", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(MaxSuggestions));
                    __builder3.AddComponentParameter(37, "Placeholder", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(L["Categories_AddressPlaceholder"]));
                    __builder3.AddComponentParameter(38, "AriaLabel", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(L["Categories_Address"]));
                    __builder3.AddComponentParameter(39, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(captured.Address));
                    // Every change of the combo value is written straight into captured.Address,
                    // which also changes the title and detail computed for this card on the next
                    // render.
                    __builder3.AddComponentParameter(40, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, a => captured.Address = a)));
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(41, "\r\n            ");
                    __builder3.OpenElement(42, "div");
                    __builder3.AddAttribute(43, "class", "edit-row");
                    __builder3.OpenElement(44, "label");
                    __builder3.AddAttribute(45, "class", "edit-field");
                    __builder3.AddContent(46, L["Categories_Name"]);
                    __builder3.AddMarkupContent(47, "\r\n                    ");
                    __builder3.OpenComponent<global::Lab.Desktop.Web.Components.Shared.Inputs.TextField>(48);
                    __builder3.AddComponentParameter(49, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(captured.Label));
                    __builder3.AddComponentParameter(50, "Placeholder", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(L["Categories_TheAddress"]));
                    __builder3.AddComponentParameter(51, "AriaLabel", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(L["Categories_NameLabel"]));
                    __builder3.AddComponentParameter(52, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, text =>
                        {
                            // An empty or whitespace name makes CategoryTitle fall back to the
                            // address, or to the numbered point text.
                            captured.Label = text;
                        })));
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(53, "\r\n                ");
                    __builder3.OpenElement(54, "label");
                    __builder3.AddAttribute(55, "class", "edit-field");
                    __builder3.AddContent(56, L["Categories_Color"]);
                    __builder3.AddMarkupContent(57, "\r\n                    ");
                    __builder3.OpenElement(58, "div");
                    __builder3.AddAttribute(59, "class", "edit-color-row");
                    // The key changes whenever SetInk bumps this row's revision. A new key makes
                    // the renderer discard and recreate the colour row, so both inputs show the
                    // stored colour instead of text the user typed that was not kept.
                    __builder3.SetKey(InkKey(captured));
                    __builder3.OpenElement(60, "input");
                    __builder3.AddAttribute(61, "type", "color");
                    __builder3.AddAttribute(62, "class", "edit-color-swatch");
                    // A colour input needs a colour value, so Ink supplies a fixed default when
                    // ColorHex is empty or whitespace.
                    __builder3.AddAttribute(63, "value", Ink(captured));
                    __builder3.AddAttribute(64, "aria-label", L["Categories_ColorLabel"]);
                    __builder3.AddAttribute(65, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e =>
                        {
                            // S turns a missing event value into an empty string, so SetInk always
                            // receives non-null text from here.
                            SetInk(captured, S(e));
                        }));
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(66, "\r\n                        ");
                    __builder3.OpenElement(67, "input");
                    __builder3.AddAttribute(68, "class", "edit-color-hex mono");
                    // Seven characters fit a '#' followed by six hex digits.
                    __builder3.AddAttribute(69, "maxlength", "7");
                    __builder3.AddAttribute(70, "spellcheck", "false");
                    // This shows the raw stored value, so an empty ColorHex leaves the field blank
                    // with the placeholder visible, while the picker beside it shows the default
                    // colour.
                    __builder3.AddAttribute(71, "value", captured.ColorHex);
                    __builder3.AddAttribute(72, "placeholder", L["Categories_Palette"]);
                    __builder3.AddAttribute(73, "aria-label", L["Categories_ColorHex"]);
                    __builder3.AddAttribute(74, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e =>
                        {
                            SetInk(captured, S(e));
                        }));
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(75, "\r\n            ");
                    // Receives the same untrimmed address as the combo box and is rebuilt whenever
                    // that address changes.
                    __builder3.OpenComponent<EditorAddressReading>(76);
                    __builder3.AddComponentParameter(77, "Address", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(captured.Address));
                    __builder3.CloseComponent();
                }
                ));
                // Keying by the row object keeps each card's component state with its row when
                // rows before it are added or removed.
                __builder2.SetKey(captured);
                __builder2.CloseComponent();
                }
                __builder2.OpenElement(78, "button");
                __builder2.AddAttribute(79, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () =>
                {
                    // Appends through the view model, and the new row appears on the re-render
                    // triggered by the callback.
                    Chart.AddCategory();
                }));
                __builder2.AddContent(80, L["Categories_Add"]);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(81, "\r\n    ");
                __builder2.OpenElement(82, "label");
                __builder2.AddAttribute(83, "class", "edit-field");
                __builder2.AddContent(84, L["Categories_Order"]);
                __builder2.AddMarkupContent(85, "\r\n        ");
                // Value and item types are both CategoricalOrder, and ValueSelector returns the
                // option itself, so the selected option is the enum value written back to
                // Chart.Order.
                __builder2.OpenComponent<global::Lab.Desktop.Web.Components.Shared.Inputs.ComboBox<CategoricalOrder, CategoricalOrder>>(86);
                __builder2.AddComponentParameter(87, "Items", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<CategoricalOrder>>(CategoricalChartComponentViewModel.Orders));
                __builder2.AddComponentParameter(88, "DisplaySelector", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Func<CategoricalOrder, string>>(OrderName));
                __builder2.AddComponentParameter(89, "ValueSelector", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Func<CategoricalOrder, CategoricalOrder>>(order => order));
                __builder2.AddComponentParameter(90, "AriaLabel", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(L["Categories_Order"]));
                __builder2.AddComponentParameter(91, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<CategoricalOrder>(Chart.Order));
                __builder2.AddComponentParameter(92, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<CategoricalOrder>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<CategoricalOrder>(this, order =>
                {
                    Chart.Order = order;
                })));
                // Supplies a per-option template that draws a ChoiceMark for each order option in
                // the list.
                __builder2.AddAttribute(93, "OptionMark", (Microsoft.AspNetCore.Components.RenderFragment<CategoricalOrder>)((option) => (__builder3) => {
                    __builder3.OpenComponent<global::Lab.Desktop.Web.Components.Shared.DataDisplay.ChoiceMark>(94);
                    __builder3.AddComponentParameter(95, "Option", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<CategoricalOrder>(option));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(96, "\r\n\r\n");
            __builder.OpenComponent<EditorPropertySection>
            (97);
            __builder.AddComponentParameter(98, "Title", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(L["Categories_FormatSection"]));
            __builder.AddAttribute(99, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenElement(100, "div");
                __builder2.AddAttribute(101, "class", "edit-row");
                __builder2.OpenElement(102, "label");
                __builder2.AddAttribute(103, "class", "edit-field");
                __builder2.AddContent(104, L["Categories_Unit"]);
                __builder2.OpenComponent<global::Lab.Desktop.Web.Components.Shared.Inputs.TextField>(105);
                __builder2.AddComponentParameter(106, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Chart.EngineeringUnit));
                __builder2.AddComponentParameter(107, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, text =>
                    {
                        Chart.EngineeringUnit = text;
                    })));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(108, "\r\n        ");
                __builder2.OpenElement(109, "label");
                __builder2.AddAttribute(110, "class", "edit-field");
                __builder2.AddContent(111, L["Categories_Decimals"]);
                __builder2.OpenElement(112, "input");
                // The decimals are bound as text, so whatever is typed reaches Chart.DecimalsText
                // as a string on the change event; turning it into a number is left to the view
                // model.
                __builder2.AddAttribute(113, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(Chart.DecimalsText));
                __builder2.AddAttribute(114, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => Chart.DecimalsText = __value, Chart.DecimalsText));
                // Tells the renderer that the change event updates the value attribute, so the
                // browser's current text is kept in step with the bound value.
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(115, "\r\n    ");
                // Format and duration unit are edited by a child component and written back
                // through their two Changed callbacks.
                __builder2.OpenComponent<EditorScalarFormat>(116);
                __builder2.AddComponentParameter(117, "Format", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ScalarDisplayFormat>(Chart.Format));
                __builder2.AddComponentParameter(118, "FormatChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<ScalarDisplayFormat>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<ScalarDisplayFormat>(this, format =>
                    {
                        Chart.Format = format;
                    })));
                __builder2.AddComponentParameter(119, "DurationUnit", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DurationUnit>(Chart.DurationUnit));
                __builder2.AddComponentParameter(120, "DurationUnitChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<DurationUnit>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<DurationUnit>(this, unit =>
                    {
                        Chart.DurationUnit = unit;
                    })));
                // FormatNotice is passed through as it stands and shown by the child component.
                __builder2.AddComponentParameter(121, "Notice", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Chart.FormatNotice));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
        #pragma warning restore 1998

        /// <summary>
        /// Localizer for every visible label, placeholder, aria label and order name in this
        /// editor.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute]
        private IStringLocalizer<Lab.Desktop.Application.Resources.DashboardStrings> L { get; set; } = default!;

        /// <summary>
        /// Required by the editor attribute, and left null until the parent supplies it; every
        /// section dereferences it during render.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        [global::Microsoft.AspNetCore.Components.EditorRequiredAttribute]
        public CategoricalChartComponentViewModel Chart { get; set; } = default!;

        /// <summary>
        /// Defaults to an empty array, so the address combo box always has a list even when the
        /// parent passes nothing.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public IReadOnlyList<AddressSuggestion> Suggestions { get; set; } = Array.Empty<AddressSuggestion>();

        /// <summary>
        /// Passed unchanged to the address combo box as MaxOptions.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute]
        public int MaxSuggestions { get; set; }

    /// <summary>
    /// Returns the event value as text, or an empty string when the value is null.
    /// </summary>
    static string S(ChangeEventArgs e) =>
        e.Value?.ToString() ?? string.Empty;

    /// <summary>
    /// Picks the first non-blank of the trimmed label and the trimmed address, then falls back to
    /// the localized point text formatted with the ordinal. Label and Address must be non-null
    /// because both are trimmed. Example: label "  " and address " Tank1 " give "Tank1"; both blank
    /// for the third row give the point text with 3.
    /// </summary>
    string CategoryTitle(CategoryRowViewModel category, int ordinal) =>
        category.Label.Trim().Length > 0
            ? category.Label.Trim()
            : category.Address.Trim().Length > 0
                ? category.Address.Trim()
                : L["Categories_PointOrdinal", ordinal];

    /// <summary>
    /// Returns null when the title equals the trimmed address, either because the title fell back
    /// to it or because the label matches it. Otherwise it returns the untrimmed Address. Example:
    /// label "Pump" and address "A1" give "A1"; label "" and address "A1" give null; both blank
    /// give "", since the point text never equals an empty address.
    /// </summary>
    string? CategoryAddress(CategoryRowViewModel category, int ordinal) =>
        string.Equals(CategoryTitle(category, ordinal), category.Address.Trim(), StringComparison.Ordinal)
            ? null
            : category.Address;

    /// <summary>
    /// Maps the two sorting orders to their localized names. Any other value, including ones not
    /// named here, shows the declared-order text.
    /// </summary>
    string OrderName(CategoricalOrder order)
    {
        switch (order)
        {
            case CategoricalOrder.Ascending:
                return L["Categories_OrderAscending"];
            case CategoricalOrder.Descending:
                return L["Categories_OrderDescending"];
            default:
                return L["Categories_OrderDeclared"];
        }
    }

    /// <summary>
    /// Falls back to a fixed hex colour when ColorHex is null, empty or whitespace, so the picker
    /// never receives an empty value.
    /// </summary>
    static string Ink(CategoryRowViewModel category) =>
        string.IsNullOrWhiteSpace(category.ColorHex) ? "#5B8FF9" : category.ColorHex;

    /// <summary>
    /// Builds the colour row's key from a constant tag and the row's revision. Rows never bumped
    /// use revision 0, so their key stays the same from render to render.
    /// </summary>
    object InkKey(CategoryRowViewModel category) =>
        ("ink", _inkRevisions.GetValueOrDefault(category));

    /// <summary>
    /// Both the picker and the hex field call this, so either input can change the colour and both
    /// are refreshed together.
    /// </summary>
    void SetInk(CategoryRowViewModel category, string? text)
    {
        // The text is assigned as given, and the value read back from ColorHex is then compared
        // with the trimmed input.
        category.ColorHex = text;

        // The two are compared ordinally, so any difference in case also counts as a mismatch.
        // Example: typing " #AABBCC " gives the trimmed "#AABBCC"; if ColorHex then reads back
        // "#AABBCC" nothing changes, otherwise the revision is bumped.
        if (!string.Equals(category.ColorHex, text?.Trim(), StringComparison.Ordinal))
        {
            // Increments from 0 for a row seen for the first time, which changes InkKey and forces
            // the colour row to be rebuilt on the next render.
            _inkRevisions[category] = _inkRevisions.GetValueOrDefault(category) + 1;
        }
    }

    /// <summary>
    /// Colour-row revision per category row object. It is written only by SetInk and read only by
    /// InkKey, and entries stay in the dictionary after their row is removed from the chart.
    /// </summary>
    readonly Dictionary<CategoryRowViewModel, int> _inkRevisions = new();
    }
}
#pragma warning restore 1591
