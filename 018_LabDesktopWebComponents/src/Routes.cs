/*
 * Wraps the app's router in a fixed cascading PopupRegistry and renders the popup layer, device
 * surface and brand head beside it. A matched route goes through AuthorizeRouteView, which shows
 * ViewLogin to a visitor who is not authorised; an unmatched address gets the NotFound page. The
 * injected host options decide whether a refusal sits inside the frame: on a visitor showcase
 * host, AppShell becomes the default layout and ViewLogin is told it is framed. The same injected
 * registry feeds both the cascade and the PopupLayer.
 */
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Routing;

namespace Lab.Desktop.Web.Components;

/// <summary>The router with its two fallbacks, and how a refusal sits in the frame.</summary>
public class Routes : ComponentBase
{
    /// <summary>The missing page and the refusal both take the frame on a showcase host, and only there.</summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<CascadingValue<PopupRegistry>>(0);
        __builder.AddComponentParameter(1, nameof(CascadingValue<PopupRegistry>.Value), Popups);
        // IsFixed makes descendants read the value once and not subscribe to changes, which fits
        // because Popups is one injected instance for this component's life.
        __builder.AddComponentParameter(2, "IsFixed", true);
        __builder.AddComponentParameter(3, nameof(CascadingValue<PopupRegistry>.ChildContent), (RenderFragment)((builder) => {
            builder.OpenComponent<Router>(4);
            builder.AddComponentParameter(5, nameof(Router.AppAssembly), typeof(Routes).Assembly);
            builder.AddComponentParameter(6, nameof(Router.NotFoundPage), typeof(Lab.Desktop.Web.Components.Pages.NotFound));
            builder.AddComponentParameter(7, "Found", (RenderFragment<RouteData>)((routeData) => (builder) => {
                builder.OpenComponent<AuthorizeRouteView>(8);
                builder.AddComponentParameter(9, nameof(AuthorizeRouteView.RouteData), routeData);
                builder.AddComponentParameter(10, nameof(AuthorizeRouteView.DefaultLayout), RefusalLayout);
                builder.AddAttribute(11, "NotAuthorized", (RenderFragment<AuthenticationState>)((context) => (builder) =>
                {
                    builder.OpenComponent<ViewLogin>(12);
                    builder.AddComponentParameter(13, "Framed", FrameRefusals);
                    builder.CloseComponent();
                }));
                builder.CloseComponent();
                builder.AddMarkupContent(14, "\r\n            ");
                builder.OpenComponent<FocusOnNavigate>(15);
                builder.AddComponentParameter(16, nameof(FocusOnNavigate.RouteData), routeData);
                // After each navigation to a matched route, focus moves to the page's first h1.
                builder.AddComponentParameter(17, nameof(FocusOnNavigate.Selector), "h1");
                builder.CloseComponent();
            }));
            builder.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(18, "\r\n");
        // Given the same registry as the cascade, so popups that routed pages register are drawn
        // here, outside the router's tree.
        __builder.OpenComponent<PopupLayer>(19);
        __builder.AddComponentParameter(20, nameof(PopupLayer.Registry), Popups);
        __builder.CloseComponent();
        __builder.AddMarkupContent(21, "\r\n\r\n");
        __builder.OpenComponent<DeviceSurface>(22);
        __builder.CloseComponent();
        __builder.AddMarkupContent(23, "\r\n\r\n");
        __builder.OpenComponent<BrandHead>(24);
        __builder.CloseComponent();
    }

    private bool FrameRefusals => Host.IsVisitorShowcase;
    /// <summary>
    /// Off a showcase host this is null, so no default layout applies; with IsVisitorShowcase true
    /// it is AppShell and ViewLogin gets Framed true.
    /// </summary>
    private Type? RefusalLayout => FrameRefusals ? typeof(AppShell) : null;

    [Inject]
    private WebHostOptions Host { get; set; } = null!;

    [Inject]
    private PopupRegistry Popups { get; set; } = null!;
}
