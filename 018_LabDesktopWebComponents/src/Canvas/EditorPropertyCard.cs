/*
 * Renders a collapsible card with a header button that flips a private _open flag, an optional
 * colour dot, title and detail, and a remove button that appears only when the parent binds
 * OnRemove. InitiallyOpen is copied into _open once, and from then on only header clicks change
 * it. Collapsing adds the is-collapsed class and nothing more: ChildContent is still rendered, and
 * hiding it depends on styling. A per-instance body id ties the header's aria-controls to this
 * card's own body.
 */
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Canvas;

// ====================================================================================================
// 규칙의 모양 카드 하나이다. 머리줄을 누르면 접히고, 누르는 자리는 접고 펼칠 따름이다.
//
// 머리줄 오른쪽의 지우기 단추는 지울 곳이 정해진 때만 나타나며, 따로 준 이름이 없으면 날말책의 낱개를 쓴다.
// ====================================================================================================
public class EditorPropertyCard : ComponentBase
{
    /// <summary>
    /// GUID format N gives 32 hex digits with no hyphens, so each card instance gets a distinct id
    /// even when many cards are on one page.
    /// </summary>
    private readonly string _bodyId = "card-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Starts true, and OnInitialized then overwrites it with InitiallyOpen.
    /// </summary>
    private bool _open = true;

    [Parameter, EditorRequired]
    public string Title { get; set; } = string.Empty;

    [Parameter]
    public string? Detail { get; set; }

    // 머리줄에 점으로 보일 색이다. 빈 값은 정해지지 않은 색의 점으로 보인다.
    [Parameter]
    public string? Swatch { get; set; }

    /// <summary>
    /// Read only in OnInitialized; changing it after the first render neither opens nor closes the
    /// card.
    /// </summary>
    [Parameter]
    public bool InitiallyOpen { get; set; } = true;

    // 지우기 단추의 이름이다. 비우면 기본 문구를 쓴다.
    [Parameter]
    public string? RemoveLabel { get; set; }

    [Parameter]
    public EventCallback OnRemove { get; set; }

    [Parameter]
    public string? Class { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Inject]
    private IStringLocalizer<DashboardStrings> L { get; set; } = null!;

    /// <summary>
    /// A null or empty RemoveLabel falls back to the localized Card_Remove text, which is used for
    /// both the title and the aria-label.
    /// </summary>
    private string RemovalName => !string.IsNullOrEmpty(RemoveLabel) ? RemoveLabel : L["Card_Remove"].Value;

    /// <summary>
    /// Swatch "#c00" gives "--edit-card-ink:#c00"; null or empty gives null, which leaves out the
    /// style attribute and the has-ink class.
    /// </summary>
    private string? Ink => string.IsNullOrEmpty(Swatch) ? null : "--edit-card-ink:" + Swatch;

    protected override void OnInitialized() => _open = InitiallyOpen;

    /// <summary>
    /// Changes only local state; the parent is not told, and a re-render from the parent keeps the
    /// current open state.
    /// </summary>
    private void Toggle() => _open = !_open;

    /// <summary>
    /// Only raises the callback; taking the card out of the list is left to whoever handles
    /// OnRemove.
    /// </summary>
    private Task RemoveAsync() => OnRemove.InvokeAsync();

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        #pragma warning disable 219, 1998
        __builder.OpenElement(0, "div");
        // Null parts join as empty strings, so an open card with ink and no Class gets "edit-card
        // has-ink  " with trailing spaces, and a closed one gets "edit-card has-ink is-collapsed
        // ".
        __builder.AddAttribute(1, "class", "edit-card " + (
#nullable restore
#line 36 "EditorPropertyCard.razor"
           Ink == null ? null : "has-ink"

#line default
#line hidden
#nullable disable
        ) + " " + (
#nullable restore
#line 36 "EditorPropertyCard.razor"
                      _open ? null : "is-collapsed"

#line default
#line hidden
#nullable disable

        ) + " " + (
#nullable restore
#line 36 "EditorPropertyCard.razor"
                                   Class

#line default
#line hidden
#nullable disable
        ));
        __builder.AddAttribute(2, "style", 
#nullable restore
#line 37 "EditorPropertyCard.razor"
               Ink

#line default
#line hidden
#nullable disable
        );
        __builder.AddAttribute(3, "role", "group");
        __builder.AddAttribute(4, "aria-label", 
#nullable restore
#line 39 "EditorPropertyCard.razor"
                            Title

#line default
#line hidden
#nullable disable
        );
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "edit-card-head");
        __builder.OpenElement(7, "button");
        __builder.AddAttribute(8, "type", "button");
        __builder.AddAttribute(9, "class", "edit-card-toggle");
        __builder.AddAttribute(10, "title", 
#nullable restore
#line 42 "EditorPropertyCard.razor"
                           Title

#line default
#line hidden
#nullable disable
        );
        // Mirrors _open as the literal strings true or false, as ARIA expects, rather than a
        // boolean that could drop the attribute.
        __builder.AddAttribute(11, "aria-expanded", 
#nullable restore
#line 43 "EditorPropertyCard.razor"
                    _open ? "true" : "false"

#line default
#line hidden
#nullable disable
        );
        __builder.AddAttribute(12, "aria-controls", 
#nullable restore
#line 44 "EditorPropertyCard.razor"
                    _bodyId

#line default
#line hidden
#nullable disable
        );
        __builder.AddAttribute(13, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 45 "EditorPropertyCard.razor"
                        Toggle

#line default
#line hidden
#nullable disable
        ));
        // A null Swatch leaves out the dot entirely, while an empty string still draws it as
        // unset, so the two values are not interchangeable.
        if (Swatch != null)
        {
            __builder.OpenElement(14, "span");
            __builder.AddAttribute(15, "class", "edit-card-dot " + (
#nullable restore
#line 48 "EditorPropertyCard.razor"
                                Swatch.Length == 0 ? "is-unset" : null

#line default
#line hidden
#nullable disable
            ));
            // Only a non-empty Swatch becomes an inline background; the value is inserted as
            // given, so it must be valid CSS colour text.
            __builder.AddAttribute(16, "style", 
#nullable restore
#line 48 "EditorPropertyCard.razor"
                                                               Swatch.Length == 0 ? null : "background:" + Swatch

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(17, "aria-hidden", "true");
            __builder.CloseElement();
        }
        __builder.OpenElement(18, "span");
        __builder.AddAttribute(19, "class", "edit-card-name");
        __builder.AddContent(20, 
#nullable restore
#line 50 "EditorPropertyCard.razor"
                      Title

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        // A null or empty Detail renders no span at all, so no empty element is left in the
        // header.
        if (!string.IsNullOrEmpty(Detail))
        {
            __builder.OpenElement(21, "span");
            __builder.AddAttribute(22, "class", "edit-card-detail");
            __builder.AddContent(23, 
#nullable restore
#line 52 "EditorPropertyCard.razor"
                               Detail

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
        }
        // Closes the toggle button here, so the remove button below is its sibling and a click on
        // it does not also collapse the card.
        __builder.CloseElement();
        // HasDelegate is true only when the parent bound a handler, which is how a card without
        // removal shows no button.
        if (OnRemove.HasDelegate)
        {
            __builder.OpenElement(24, "button");
            __builder.AddAttribute(25, "type", "button");
            __builder.AddAttribute(26, "class", "edit-card-remove danger");
            __builder.AddAttribute(27, "title", 
#nullable restore
#line 55 "EditorPropertyCard.razor"
                                     RemovalName

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(28, "aria-label", 
#nullable restore
#line 55 "EditorPropertyCard.razor"
                                                           RemovalName

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(29, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 56 "EditorPropertyCard.razor"
                        RemoveAsync

#line default
#line hidden
#nullable disable
            ));
            __builder.AddMarkupContent(30, "✕");
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(31, "\r\n    ");
        // Always rendered whatever _open is, which keeps the aria-controls target present and
        // leaves child components mounted while collapsed.
        __builder.OpenElement(32, "div");
        __builder.AddAttribute(33, "class", "edit-card-body");
        __builder.AddAttribute(34, "id", 
#nullable restore
#line 60 "EditorPropertyCard.razor"
                    _bodyId

#line default
#line hidden
#nullable disable
        );
        __builder.AddContent(35, 
#nullable restore
#line 60 "EditorPropertyCard.razor"
                                   ChildContent

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
