using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Web.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Layout;

/// <summary>
/// The brand lockup: a configured logo, or a pair for light and dark themes, else the built-in mark
/// with the product name.
/// </summary>
public class BrandMark : ComponentBase, IDisposable
{
    [Inject] private IStationBrandingService Branding { get; set; } = null!;

    [Parameter] public string? MarkClass { get; set; }

    [Parameter] public string? NameClass { get; set; }

    [Parameter] public string? LogoClass { get; set; }

    [Parameter] public string? Class { get; set; }

    /// <summary>
    /// Optional content rendered after a configured logo; the built-in
    /// mark renders without it.
    /// </summary>
    [Parameter] public RenderFragment? WithLogo { get; set; }

    /// <summary>
    /// The configured brand name: the product name until the wizard
    /// saves one.
    /// </summary>
    private string Name => ShellBrand.NameOf(Branding.Branding);

    /// <summary>
    /// The configured light logo, or null while none is configured or
    /// none can be served.
    /// </summary>
    private string? LightLogoUrl
        => ShellBrand.LogoFor(Branding.Branding, dark: false) is { } image
            ? BrandingFiles.UrlOf(Branding, image)
            : null;

    /// <summary>
    /// The dark logo, null unless one is configured. It renders only beside
    /// a light logo, the two then shown as a for-light and for-dark pair.
    /// </summary>
    private string? DarkLogoUrl
        => ShellBrand.LogoFor(Branding.Branding, dark: true) is BrandingImage.DarkLogo
            ? BrandingFiles.UrlOf(Branding, BrandingImage.DarkLogo)
            : null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        // A null Class leaves a trailing space in the attribute, which browsers ignore.
        builder.AddAttribute(1, "class", "brand-lockup " + Class);

        string? lightLogo = LightLogoUrl;
        if (lightLogo is not null)
        {
            // Looked up only when a light logo exists, since a dark logo never renders alone.
            string? darkLogo = DarkLogoUrl;

            builder.OpenElement(2, "img");
            // The light image is tagged for-light only when a dark partner exists; alone it shows
            // in both themes.
            builder.AddAttribute(3, "class", "brand-logo-img " + LogoClass + " " + (darkLogo is null ? null : "for-light"));
            builder.AddAttribute(4, "src", lightLogo);
            // Both images carry the brand name as alt text, so the logo stays readable without the
            // name span.
            builder.AddAttribute(5, "alt", Name);
            builder.CloseElement();

            if (darkLogo is not null)
            {
                builder.OpenElement(6, "img");
                builder.AddAttribute(7, "class", "brand-logo-img " + LogoClass + " for-dark");
                builder.AddAttribute(8, "src", darkLogo);
                builder.AddAttribute(9, "alt", Name);
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(10, "svg");
            builder.AddAttribute(11, "class", MarkClass);
            builder.AddAttribute(12, "viewBox", "0 0 100 100");
            builder.AddAttribute(13, "aria-hidden", "true");
            // The built-in mark strokes with the accent colour, so it follows the theme.
            builder.AddMarkupContent(14, "<path d=\"M69.3,27 A30,30 0 1 0 80,50 L56,50\" fill=\"none\" stroke=\"var(--color-accent)\" stroke-width=\"14\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path>");
            builder.CloseElement();

            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", NameClass);
            builder.AddContent(17, "Fentatia Lab");
            builder.CloseElement();
        }

        builder.CloseElement();

        // WithLogo sits outside the lockup span and appears only beside a configured logo.
        if (lightLogo is not null && WithLogo is not null)
        {
            builder.AddContent(18, WithLogo);
        }
    }

    protected override void OnInitialized() => Branding.Changed += OnBrandingChanged;

    private void OnBrandingChanged(object? sender, EventArgs e)
        => _ = InvokeAsync(StateHasChanged);

    public void Dispose() => Branding.Changed -= OnBrandingChanged;
}
