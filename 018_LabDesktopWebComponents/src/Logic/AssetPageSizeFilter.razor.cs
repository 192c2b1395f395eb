using System;
using System.Globalization;
using System.Threading.Tasks;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Logic;

/// <summary>
/// The rows-per-page filter shared by the asset libraries; its choices are the cursor's
/// page-size options.
/// </summary>
public class AssetPageSizeFilter : ComponentBase
{
    [Inject] private IStringLocalizer<LogicStrings> L { get; set; } = null!;

    /// <summary>
    /// A fresh id per instance keeps the label's for attribute pointing at this combo box alone.
    /// </summary>
    private readonly string _pageSizeId = "asset-page-size-" + Guid.NewGuid().ToString("N");

    /// <summary>The chosen browse size.</summary>
    [Parameter] public int Value { get; set; }

    /// <summary>Raised with the new size right after it changes, so the caller can reset its page cursor beside it.</summary>
    [Parameter] public EventCallback<int> ValueChanged { get; set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "ui-asset-filter ui-asset-filter-page-size");
        builder.AddAttribute(2, "for", _pageSizeId);

        builder.OpenElement(3, "span");
        builder.AddContent(4, L["Asset_PerPage"].Value);
        builder.CloseElement();

        builder.AddMarkupContent(5, "\r\n    ");

        builder.OpenComponent<ComboBox<int, int>>(6);
        builder.AddComponentParameter(7, "Id", _pageSizeId);
        // The choices come from the cursor's own size list, so the filter never offers a size the
        // cursor does not know.
        builder.AddComponentParameter(8, "Items", AssetPageCursor.PageSizeOptions);
        builder.AddComponentParameter(9, "DisplaySelector", (Func<int, string>)SizeLabel);
        builder.AddComponentParameter(10, "ValueSelector", new Func<int, int>(size => size));
        builder.AddComponentParameter(11, "Value", Value);
        builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<int>(this, OnPageSizeChanged));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Only forwards the size; resetting the page cursor is left to the caller's handler.
    /// </summary>
    private Task OnPageSizeChanged(int size) { return ValueChanged.InvokeAsync(size); }

    // Invariant digits, whatever the interface culture.
    private static string SizeLabel(int size) => size.ToString(CultureInfo.InvariantCulture);
}
