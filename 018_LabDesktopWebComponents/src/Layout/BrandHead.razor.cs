/*
 * Renders the browser tab title and the favicon from the station branding service, and rerenders
 * when that service raises Changed. BuildRenderTree puts the brand name into PageTitle and the
 * icon link into HeadContent. RenderIcon asks BrandingFiles for the icon URL and falls back to the
 * built-in SVG when the URL is null. OnInitialized subscribes to Changed and Dispose removes that
 * subscription.
 */
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Web.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Lab.Desktop.Web.Components.Layout;

public class BrandHead : ComponentBase, IDisposable
{
    [Inject] private IStationBrandingService Branding { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, nameof(PageTitle.ChildContent), (RenderFragment)(title =>
            title.AddContent(2, ShellBrand.NameOf(Branding.Branding))));
        builder.CloseComponent();

        builder.OpenComponent<HeadContent>(3);
        builder.AddAttribute(4, nameof(HeadContent.ChildContent), (RenderFragment)RenderIcon);
        builder.CloseComponent();
    }

    /// <summary>
    /// The configured favicon, or the built-in one while none can be served.
    /// </summary>
    private void RenderIcon(RenderTreeBuilder head)
    {
        string? icon = BrandingFiles.UrlOf(Branding, BrandingImage.Icon);
        if (icon is null)
        {
            head.AddMarkupContent(0, "<link rel=\"icon\" type=\"image/svg+xml\" href=\"/favicon.svg\">");
            return;
        }

        head.OpenElement(1, "link");
        head.AddAttribute(2, "rel", "icon");
        // The type comes from the icon URL itself rather than a fixed value.
        head.AddAttribute(3, "type", BrandingFiles.MediaTypeOf(icon));
        head.AddAttribute(4, "href", icon);
        head.CloseElement();
    }

    protected override void OnInitialized() => Branding.Changed += OnBrandingChanged;

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, whatever thread raises
    /// Changed, and the returned task is discarded.
    /// </summary>
    private void OnBrandingChanged(object? sender, EventArgs e)
        => _ = InvokeAsync(StateHasChanged);

    public void Dispose() => Branding.Changed -= OnBrandingChanged;
}
