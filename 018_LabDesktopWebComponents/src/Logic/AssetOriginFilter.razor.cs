using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Logic;

/// <summary>
/// The origin filter shared by the asset libraries. Mirrors the page-size filter: a caller's
/// <see cref="ValueChanged"/> can reset its page cursor beside the choice.
/// </summary>
public class AssetOriginFilter : ComponentBase
{
    [Inject] private IStringLocalizer<LogicStrings> L { get; set; } = null!;

    /// <summary>The three filter choices, in display order.</summary>
    private static readonly IReadOnlyList<AssetOrigin> Options =
        [AssetOrigin.All, AssetOrigin.System, AssetOrigin.Mine];

    /// <summary>
    /// A per-instance id ties the label to its combo box, so two filters on one screen never share
    /// an id.
    /// </summary>
    private readonly string _originId = "asset-origin-" + Guid.NewGuid().ToString("N");

    /// <summary>The chosen origin filter; <see cref="AssetOrigin.All"/> is every row, the rest exact-origin filters.</summary>
    [Parameter] public AssetOrigin Value { get; set; }

    /// <summary>Raised with the new value right after it changes, so the caller can reset a page cursor beside it.</summary>
    [Parameter] public EventCallback<AssetOrigin> ValueChanged { get; set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "ui-asset-filter ui-asset-filter-origin");
        builder.AddAttribute(2, "for", _originId);

        builder.OpenElement(3, "span");
        builder.AddContent(4, L["Asset_Origin"].Value);
        builder.CloseElement();

        builder.AddMarkupContent(5, "\r\n    ");

        // The option is its own value, so the combo box hands back the enum itself with no lookup.
        builder.OpenComponent<ComboBox<AssetOrigin, AssetOrigin>>(6);
        builder.AddComponentParameter(7, "Id", _originId);
        builder.AddComponentParameter(8, "Items", Options);
        builder.AddComponentParameter(9, "DisplaySelector", new Func<AssetOrigin, string>(OptionLabel));
        builder.AddComponentParameter(10, "ValueSelector", new Func<AssetOrigin, AssetOrigin>(origin => origin));
        builder.AddComponentParameter(11, "Value", Value);
        builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<AssetOrigin>(this, OnOriginChanged));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// The choice is only forwarded; this component keeps no state of its own, so Value shows the
    /// caller's setting on the next render.
    /// </summary>
    private Task OnOriginChanged(AssetOrigin origin) { return ValueChanged.InvokeAsync(origin); }

    /// <summary>
    /// Any value other than System or Installation, All included, is labelled as All.
    /// </summary>
    private string OptionLabel(AssetOrigin origin) => origin switch
    {
        AssetOrigin.System => L["Asset_OriginSystem"],
        AssetOrigin.Mine => L["Asset_OriginMine"],
        _ => L["Asset_OriginAll"],
    };
}
