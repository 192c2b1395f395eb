using Lab.Desktop.Application.Shell;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.RemoteAccess;

/// <summary>
/// A sentence that holds the station's local address, "Open it: http://…/", which
/// the operator can also open — in the Desktop its URL is an <c>&lt;a&gt;</c> the
/// shell opens in the system's own browser.
/// </summary>
public class LocalAddressLine : ComponentBase
{
    [Parameter, EditorRequired] public string Sentence { get; set; } = string.Empty;
    [Parameter, EditorRequired] public string Url { get; set; } = string.Empty;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    [Parameter] public bool Opens { get; set; }
    [Parameter] public EventCallback OnOpened { get; set; }
    [Parameter] public string? Class { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The sentence's order is the language's, so it wraps the address rather than
        // describing a fixed "…before: <link>".
        var parts = Sentence.Split("{0}", 2);
        __builder.OpenElement(0, "span");
        __builder.AddAttribute(1, "class", Class);
        __builder.AddContent(2, parts[0]);
        __builder.AddContent(3, Address());
        // A null content adds nothing, so a sentence without "{0}" renders no trailing text.
        __builder.AddContent(4, parts.Length > 1 ? parts[1] : null);
        __builder.CloseElement();
    }

    /// <summary>
    /// Both branches render the URL in the monospace font, so only Opens decides whether it is a
    /// link.
    /// </summary>
    private RenderFragment Address() => Opens
        ? builder =>
        {
            builder.OpenElement(5, "a");
            builder.AddAttribute(6, "href", Url);
            builder.AddAttribute(7, "class", "ui-link");
            builder.AddAttribute(8, "style", "font-family:var(--font-mono)");
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OpenAsync));
            // Suppresses the default navigation so the link opens through the shell instead of
            // inside the app view.
            builder.AddEventPreventDefaultAttribute(10, "onclick", true);
            builder.AddContent(11, Url);
            builder.CloseElement();
        }
        : builder =>
        {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "style", "font-family:var(--font-mono)");
            builder.AddContent(14, Url);
            builder.CloseElement();
        };

    private async Task OpenAsync()
    {
        // Opens can change after the link was rendered, so a late click is ignored once it is
        // false.
        if (!Opens) return;
        await InteropGuard.OptionalAsync(() => JS.InvokeVoidAsync("fentatiaSettings.openUrl", Url).AsTask());
        // Runs after the open attempt even when the interop call is guarded, so listeners always
        // hear of the click.
        await OnOpened.InvokeAsync();
    }
}
