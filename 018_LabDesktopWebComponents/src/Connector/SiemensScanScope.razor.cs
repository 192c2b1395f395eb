/*
 * Renders the scan-scope panel for a Siemens discovery: a CPU picker, an optional host box and an
 * optional note. It keeps no state of its own, and every value is read from or written back to the
 * Page component it is given, so Page must be set before the first render. Choosing a CPU writes
 * Page.SiemensScanDeviceId, and the host box writes Page.DiscoveryTarget when it loses focus. Both
 * inputs are locked while Page.IsDiscovering is true. On each render, Page decides whether the
 * host box and the note appear.
 */
using System;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Connector
{
    public class SiemensScanScope : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "cn-discovery-setup");
            // The localized label names the whole panel for screen readers, because the visible
            // title is generic to scanning.
            __builder.AddAttribute(2, "aria-label", 
#nullable restore
#line 23 "SiemensScanScope.razor"
                                    L["SiemensScan_ScopeLabel"]

#line default
#line hidden
#nullable disable
            );
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "cn-discovery-setup-head");
            __builder.OpenElement(5, "span");
            __builder.AddAttribute(6, "class", "cn-card-title");
            __builder.AddContent(7, 
#nullable restore
#line 25 "SiemensScanScope.razor"
                      L["Scan_ScopeTitle"]

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.AddMarkupContent(8, "\r\n        ");
            __builder.OpenElement(9, "span");
            __builder.AddContent(10, 
#nullable restore
#line 26 "SiemensScanScope.razor"
              L["SiemensScan_ScopeHint"]

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(11, "\r\n    ");
            __builder.OpenElement(12, "div");
            __builder.AddAttribute(13, "class", "cn-wrap");
            __builder.OpenElement(14, "div");
            __builder.AddAttribute(15, "class", "ui-field-stack");
            __builder.OpenComponent<LabelledField>(16);
            __builder.AddComponentParameter(17, "Label", 
#nullable restore
#line 31 "SiemensScanScope.razor"
                 L["SiemensScan_CpuLabel"]

#line default
#line hidden
#nullable disable
            );
            __builder.AddComponentParameter(18, "LabelClass", "cn-field-label");
            __builder.AddAttribute(19, "ChildContent", (RenderFragment)((__builder2) => {
                // The picker works on device ids. Each id is both the item and the value, and only
                // the display text is looked up by name.
                __builder2.OpenComponent<ComboBox<Guid, Guid>>(20);
                __builder2.AddComponentParameter(21, "Class", "w-240");
                __builder2.AddComponentParameter(22, "Items", 
#nullable restore
#line 33 "SiemensScanScope.razor"
                                         Page.SiemensScanCpus

#line default
#line hidden
#nullable disable
                );
                // The name comes from Page on every render, so a rename there shows up without
                // rebuilding the list.
                __builder2.AddComponentParameter(23, "DisplaySelector", (Func<Guid, string>)((id) 
#nullable restore
#line 34 "SiemensScanScope.razor"
                                                                 => Page.SiemensScanCpuName(id)

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddComponentParameter(24, "ValueSelector", (Func<Guid, Guid>)((id) 
#nullable restore
#line 35 "SiemensScanScope.razor"
                                                           => id

#line default
#line hidden
#nullable disable
                ));
                // The selected id is read back from Page, so the picker follows whatever Page
                // currently holds.
                __builder2.AddComponentParameter(25, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Guid>(
#nullable restore
#line 36 "SiemensScanScope.razor"
                                               Page.SiemensScanDeviceId

#line default
#line hidden
#nullable disable
                ));
                // Writes go straight into Page, and this component raises no event of its own, so
                // Page must react to the change itself.
                __builder2.AddComponentParameter(26, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Guid>(this, (Guid v) => { Page.SiemensScanDeviceId = v; }));
                // Locking the picker during a running discovery keeps the target from changing
                // under it.
                __builder2.AddComponentParameter(27, "Disabled", 
#nullable restore
#line 38 "SiemensScanScope.razor"
                                       Page.IsDiscovering

#line default
#line hidden
#nullable disable
                );
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
            
#nullable restore
#line 40 "SiemensScanScope.razor"
             // Page decides whether the selected CPU needs a typed host. When it does not, the
             // host box is left out entirely instead of being disabled.
             if (Page.SiemensScanIsTyped)
            {

#line default
#line hidden
#nullable disable
                __builder.OpenElement(28, "div");
                __builder.AddAttribute(29, "class", "ui-field-stack cn-discovery-target-field");
                __builder.OpenComponent<LabelledField>(30);
                __builder.AddComponentParameter(31, "Label", 
#nullable restore
#line 42 "SiemensScanScope.razor"
                     L["SiemensScan_HostLabel"]

#line default
#line hidden
#nullable disable
                );
                __builder.AddComponentParameter(32, "LabelClass", "cn-field-label");
                __builder.AddAttribute(33, "ChildContent", (RenderFragment)((__builder2) => {
                    __builder2.OpenComponent<TextField>(34);
                    // A null target is shown as an empty string, so the text box always gets a
                    // value.
                    __builder2.AddComponentParameter(35, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 44 "SiemensScanScope.razor"
                                              Page.DiscoveryTarget ?? string.Empty

#line default
#line hidden
#nullable disable
                    ));
                    // The typed host is stored on Page as entered, and any checking is left to
                    // Page.
                    __builder2.AddComponentParameter(36, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, (string v) => { Page.DiscoveryTarget = v; }));
                    // The placeholder text comes from Page, so the hint can change with the
                    // selected CPU.
                    __builder2.AddComponentParameter(37, "Placeholder", 
#nullable restore
#line 45 "SiemensScanScope.razor"
                                       Page.SiemensScanHostHint

#line default
#line hidden
#nullable disable
                    );
                    // Committing on blur writes Page.DiscoveryTarget once per edit instead of on
                    // every keystroke.
                    __builder2.AddComponentParameter(38, "CommitOnBlur", 
#nullable restore
#line 46 "SiemensScanScope.razor"
                          true

#line default
#line hidden
#nullable disable
                    );
                    __builder2.AddComponentParameter(39, "Disabled", 
#nullable restore
#line 47 "SiemensScanScope.razor"
                                 Page.IsDiscovering

#line default
#line hidden
#nullable disable
                    );
                    __builder2.CloseComponent();
                }));
                __builder.CloseComponent();
                __builder.CloseElement();
#nullable restore
#line 49 "SiemensScanScope.razor"
            }

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            
#nullable restore
#line 51 "SiemensScanScope.razor"
     // The note appears only when Page reports a refusal text. The pattern copies it into refusal
     // for the content below.
     if (Page.SiemensScanRefusal is { } refusal)
    {

#line default
#line hidden
#nullable disable
                __builder.OpenElement(40, "div");
                // The "error" class is added only for error notes, and otherwise the class list
                // ends in an empty string.
                __builder.AddAttribute(41, "class", "cn-discovery-budget " + (
#nullable restore
#line 53 "SiemensScanScope.razor"
                                                               Page.ScanScopeNoteIsError ? "error" : null

#line default
#line hidden
#nullable disable
                ));
                // Error notes use role "alert", which screen readers announce right away, while
                // other notes use the quieter "status".
                __builder.AddAttribute(42, "role", 
#nullable restore
#line 53 "SiemensScanScope.razor"
                                                                                                                      Page.ScanScopeNoteIsError ? "alert" : "status"

#line default
#line hidden
#nullable disable
                );
                __builder.AddContent(43, 
#nullable restore
#line 54 "SiemensScanScope.razor"
       refusal

#line default
#line hidden
#nullable disable
                );
                __builder.CloseElement();
#nullable restore
#line 55 "SiemensScanScope.razor"
    }

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
        }
        #pragma warning restore 1998
/// <summary>
/// This is the owning page whose properties back every field here. It must be supplied, because the
/// render reads it without a null check.
/// </summary>
[Parameter, EditorRequired] public Lab.Desktop.Web.Components.Pages.Connector Page { get; set; } = null!;

        [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.ConnectorStrings> LayerText { get; set; } = null!;
        [Inject] private IStringLocalizer<Lab.Desktop.Web.Resources.ConnectorStrings> L { get; set; } = null!;
    }
}
