/*
 * Tabs draws a strip with one button per registered tab, then a panel that cascades this Tabs
 * instance to its child content. Each Tab inside that content calls Register as it initializes,
 * which fills the strip and settles which tab is active. Unregister runs when a Tab is disposed.
 * Both queue a re-render, so the strip catches up with tabs that arrive or leave. A click selects
 * a tab unless it is disabled or already active.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Lab.Desktop.Web.Components.Shared.Navigation;

public class Tabs : ComponentBase
{
    /// <summary>
    /// Kept in registration order, which is also the order of the buttons in the strip.
    /// </summary>
    private readonly List<Tab> _tabs = [];
    private Tab? _active;
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public string? Class { get; set; }

    [Parameter]
    public string? InitialTab { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-tabs " + Class);

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ui-tabs-strip");
        builder.AddAttribute(4, "role", "tablist");
        foreach (Tab tab in _tabs)
        {
            bool active = ReferenceEquals(tab, _active);
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "type", "button");
            builder.AddAttribute(7, "role", "tab");
            builder.AddAttribute(8, "class", "ui-tab " + (active ? "active" : null) + " " + (tab.Disabled ? "disabled" : null));
            builder.AddAttribute(9, "disabled", tab.Disabled);
            builder.AddAttribute(10, "aria-selected", active ? "true" : "false");
            // Each pass of the foreach has its own tab variable, so each button selects the tab it
            // was drawn for.
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(tab)));
            builder.AddContent(12, tab.Header);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(13, "\n");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "ui-tabs-content");
        builder.AddAttribute(16, "role", "tabpanel");
        builder.OpenComponent<CascadingValue<Tabs>>(17);
        builder.AddComponentParameter(18, "Value", this);
        builder.AddComponentParameter(19, "IsFixed", true);
        builder.AddComponentParameter(20, "ChildContent", (RenderFragment)(child => child.AddContent(21, ChildContent)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    public void Register(Tab tab)
    {
        _tabs.Add(tab);
        // Given InitialTab "B" and tabs A then B, A first becomes active as the first enabled tab,
        // and B then takes over on its header match. If two tabs share that header, the later one
        // wins.
        if (InitialTab is not null && !tab.Disabled && tab.Header == InitialTab)
        {
            _active = tab;
        }
        else if ((_active is null || _active.Disabled) && !tab.Disabled)
        {
            _active = tab;
        }

        // When every tab so far is disabled, the first one is active anyway. The first enabled tab
        // to register later replaces it through the branch above.
        if (_active is null)
        {
            _active = tab;
        }

        // Registration happens while the children are being built, so the strip is redrawn in a
        // later render. The returned task is not awaited.
        InvokeAsync(StateHasChanged);
    }

    public void Unregister(Tab tab)
    {
        _tabs.Remove(tab);
        // A removed active tab hands over to the first enabled tab left, else to the first.
        if (ReferenceEquals(tab, _active))
        {
            _active = _tabs.FirstOrDefault(t => !t.Disabled) ?? _tabs.FirstOrDefault();
        }

        InvokeAsync(StateHasChanged);
    }

    public bool IsActive(Tab tab) => ReferenceEquals(tab, _active);

    void Select(Tab tab)
    {
        if (tab.Disabled || ReferenceEquals(tab, _active))
        {
            return;
        }

        _active = tab;
        StateHasChanged();
    }
}
