/*
 * Edits a serial-port name through a free-text box and a drop-down of detected ports, both of
 * which write to the same Value. Each time parameters arrive, OnParametersSet cleans
 * AvailablePorts into _ports. Rendering reads that list only through PickerOptions, PickerValue,
 * PickerOptionDisabled and PickerTooltip. Both inputs commit through CommitAsync, which sets Value
 * locally and then raises ValueChanged so the parent can store the choice. When cleaning leaves no
 * ports, the picker shows a single disabled placeholder row and a note appears under the row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Connector
{
    public class SerialPortField : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "cn-serial-port");
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "cn-serial-port-row");
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "cn-serial-port-field");
            __builder.OpenComponent<TextField>(6);
            __builder.AddComponentParameter(7, "Value", 
#nullable restore
#line 17 "SerialPortField.razor"
                                                      Value

#line default
#line hidden
#nullable disable
            );
            // The text box commits on blur and goes straight to CommitAsync, so it skips the
            // blank-value check that OnPickerCommit applies to the picker.
            __builder.AddComponentParameter(8, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, CommitAsync));
            __builder.AddComponentParameter(9, "CommitOnBlur", 
#nullable restore
#line 19 "SerialPortField.razor"
          true

#line default
#line hidden
#nullable disable
            );
            __builder.AddComponentParameter(10, "Disabled", 
#nullable restore
#line 20 "SerialPortField.razor"
              Disabled

#line default
#line hidden
#nullable disable
            );
            __builder.AddComponentParameter(11, "Tooltip", 
#nullable restore
#line 21 "SerialPortField.razor"
               Tooltip

#line default
#line hidden
#nullable disable
            );
            __builder.AddComponentParameter(12, "AriaLabel", 
#nullable restore
#line 22 "SerialPortField.razor"
               AriaLabel

#line default
#line hidden
#nullable disable
            );
            __builder.CloseComponent();
            __builder.AddMarkupContent(13, "\r\n            ");
            __builder.OpenComponent<ComboBox<string, string>>(14);
            __builder.AddComponentParameter(15, "Class", "cn-serial-port-picker");
            __builder.AddComponentParameter(16, "Items", 
#nullable restore
#line 25 "SerialPortField.razor"
                     PickerOptions

#line default
#line hidden
#nullable disable
            );
            // Items are plain port strings, so the same string serves as both display text and
            // value.
            __builder.AddComponentParameter(17, "DisplaySelector", (Func<string, string>)((port) => port));
            __builder.AddComponentParameter(18, "ValueSelector", (Func<string, string>)((port) => port));
            // All options are disabled exactly when _ports is empty, and then the only option is
            // the placeholder row, so it can never be picked.
            __builder.AddComponentParameter(19, "OptionDisabled", (Func<string, bool>)PickerOptionDisabled);
            // This is the listed port that matches Value case-insensitively, so a typed "com3"
            // selects the listed "COM3". With no match, an empty string is passed.
            __builder.AddComponentParameter(20, "Value", 
#nullable restore
#line 30 "SerialPortField.razor"
                    PickerValue

#line default
#line hidden
#nullable disable
            );
            __builder.AddComponentParameter(21, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OnPickerCommit));
            __builder.AddComponentParameter(22, "Disabled", 
#nullable restore
#line 32 "SerialPortField.razor"
              Disabled

#line default
#line hidden
#nullable disable
            );
            __builder.AddComponentParameter(23, "AriaLabel", 
#nullable restore
#line 33 "SerialPortField.razor"
               L["SerialPort_PickerLabel"].Value

#line default
#line hidden
#nullable disable
            );
            __builder.AddComponentParameter(24, "Title", 
#nullable restore
#line 34 "SerialPortField.razor"
             PickerTooltip

#line default
#line hidden
#nullable disable
            );
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(25, "\r\n        ");
            // Extra content from the parent sits inside the same row after the field group, and a
            // null fragment renders nothing.
            __builder.AddContent(26, 
#nullable restore
#line 37 "SerialPortField.razor"
         Actions

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            
#nullable restore
#line 39 "SerialPortField.razor"
     // The check uses the cleaned list, so a list holding only blank entries still shows the note.
     if (_ports.Count == 0)
    {

#line default
#line hidden
#nullable disable
                __builder.OpenElement(27, "span");
                __builder.AddAttribute(28, "class", "cn-serial-port-empty");
                __builder.AddContent(29, 
#nullable restore
#line 41 "SerialPortField.razor"
                         L["SerialPort_NoneDetected"]

#line default
#line hidden
#nullable disable
                );
                __builder.CloseElement();
#nullable restore
#line 41 "SerialPortField.razor"
    }

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
        }
        #pragma warning restore 1998
[Inject]
        private IStringLocalizer<ConnectorStrings> L { get; set; } = null!;

        /// <summary>
        /// CommitAsync overwrites this parameter locally, and the next parameter set from the
        /// parent replaces it again.
        /// </summary>
        [Parameter] public string Value { get; set; } = string.Empty;
        [Parameter] [EditorRequired] public IReadOnlyList<string> AvailablePorts { get; set; } = [];
        [Parameter] public EventCallback<string> ValueChanged { get; set; }
        [Parameter] public bool Disabled { get; set; }
        [Parameter] public string? Tooltip { get; set; }
        [Parameter] public string? AriaLabel { get; set; }
        [Parameter] public RenderFragment? Actions { get; set; }

        private IReadOnlyList<string> _ports = [];
        /// <summary>
        /// When the list is empty, a single localized placeholder row keeps the drop-down from
        /// being blank.
        /// </summary>
        private IReadOnlyList<string> PickerOptions => _ports.Count == 0
            ? [L["SerialPort_NoneRow"].Value]
            : _ports;

        private bool PickerOptionDisabled(string option) => _ports.Count == 0;

        private string PickerValue => _ports.FirstOrDefault(port =>
            string.Equals(port, Value, StringComparison.OrdinalIgnoreCase)) ?? string.Empty;

        /// <summary>
        /// The tooltip explains that no ports were found, or falls back to the picker label when
        /// there are ports.
        /// </summary>
        private string? PickerTooltip => _ports.Count == 0
            ? L["SerialPort_NoneDetectedTooltip"].Value
            : L["SerialPort_PickerLabel"].Value;

        /// <summary>
        /// This runs on every parameter update. Null or whitespace entries are dropped, the rest
        /// are trimmed, and case-insensitive duplicates are removed, keeping the first. For
        /// example, [" COM3", "com3", "", "COM4"] becomes ["COM3", "COM4"].
        /// </summary>
        protected override void OnParametersSet()
        {
            _ports = AvailablePorts
                .Where(port => !string.IsNullOrWhiteSpace(port))
                .Select(port => port.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// A blank pick is ignored, so clearing the picker never wipes the current Value.
        /// </summary>
        private Task OnPickerCommit(string port)
            => string.IsNullOrWhiteSpace(port) ? Task.CompletedTask : CommitAsync(port);

        /// <summary>
        /// Value is set before the callback so the next render already shows the new text, even if
        /// the parent does not pass it back.
        /// </summary>
        private async Task CommitAsync(string value)
        {
            Value = value;
            await ValueChanged.InvokeAsync(value);
        }
    }
}
