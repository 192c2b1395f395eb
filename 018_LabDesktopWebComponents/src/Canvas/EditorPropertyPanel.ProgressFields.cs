/*
 * Builds the edit fields for a progress component as two render fragments, each taking the
 * ProgressComponentViewModel and writing every change onto it. ProgressAddressFields offers an
 * editable address combo box followed by a reading of that address. ProgressRangeFields covers
 * minimum, maximum, unit, decimals, display size, scalar format and two visibility toggles. Every
 * handler is created with this panel as receiver, so a change re-renders the panel and both
 * fragments read the updated model. The fragments keep no state of their own; all of it sits on
 * the view model passed in.
 */
using System;
using System.Collections.Generic;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Web.Components.Shared.Inputs;

namespace Lab.Desktop.Web.Components.Canvas;

/// <summary>
/// Progress editor: edits a <see cref="ProgressComponentViewModel"/> in place, as
/// data-bound fields with no Apply step — a change lands on the selected component
/// at once.
/// </summary>
public partial class EditorPropertyPanel : ComponentBase, IAsyncDisposable, IDisposable
{
	/// <summary>
	/// Returns a fragment so the caller can place it inside its own markup. The lambdas capture vm,
	/// so the handlers write to whichever model was passed when the fragment was built.
	/// </summary>
	private RenderFragment ProgressAddressFields(ProgressComponentViewModel vm) => __builder =>
	{
		__builder.OpenElement(710, "label");
		__builder.AddAttribute(711, "class", "edit-field");
		__builder.AddContent(712, L["Prop_Address"]);
		__builder.AddMarkupContent(713, "\r\n                ");
		__builder.OpenComponent<ComboBox<AddressSuggestion, string>>(714);
		// Suggest limits the list to addresses of the Real data type. Editable lets the user type
		// an address that is not in the list, and MaxOptions caps how many entries are shown.
		__builder.AddComponentParameter(715, "Items", RuntimeHelpers.TypeCheck<IReadOnlyList<AddressSuggestion>>(Suggest(Lab.Desktop.Domain.Features.Process.Primitives.ApplicationDataType.Real)));
		__builder.AddComponentParameter(716, "Editable", RuntimeHelpers.TypeCheck<bool>(true));
		// Both selectors return Address, so the shown text, the stored value and any typed text
		// are the same string. Glyph and TypeName only decorate each option.
		__builder.AddComponentParameter(717, "DisplaySelector", (Func<AddressSuggestion, string>)((option) => option.Address));
		__builder.AddComponentParameter(718, "ValueSelector", (Func<AddressSuggestion, string>)((option) => option.Address));
		__builder.AddComponentParameter(719, "OptionGlyph", (Func<AddressSuggestion, string>)((option) => option.Glyph));
		__builder.AddComponentParameter(720, "OptionTooltip", (Func<AddressSuggestion, string>)((option) => option.TypeName));
		__builder.AddComponentParameter(721, "MaxOptions", RuntimeHelpers.TypeCheck<int>(MaxAddressSuggestions));
		__builder.AddComponentParameter(722, "AriaLabel", RuntimeHelpers.TypeCheck<string>(L["Prop_Address"]));
		__builder.AddComponentParameter(723, "Value", RuntimeHelpers.TypeCheck<string>(vm.Address));
		// Because the callback's receiver is this panel, setting the address re-renders the panel,
		// and EditorAddressReading below receives the new Address at once.
		__builder.AddComponentParameter(724, "ValueChanged", RuntimeHelpers.TypeCheck<EventCallback<string>>(EventCallback.Factory.Create<string>(this, (Action<string>)((a) => vm.Address = a))));
		__builder.CloseComponent();
		__builder.CloseElement();
		__builder.AddMarkupContent(725, "\r\n            ");
		__builder.OpenComponent<EditorAddressReading>(726);
		__builder.AddComponentParameter(727, "Address", RuntimeHelpers.TypeCheck<string>(vm.Address));
		__builder.CloseComponent();
	};

	/// <summary>
	/// Places min and max on one row and unit and decimals on a second. Display size, format and
	/// the two toggles follow.
	/// </summary>
	private RenderFragment ProgressRangeFields(ProgressComponentViewModel vm) => __builder =>
	{
		__builder.OpenElement(731, "div");
		__builder.AddAttribute(732, "class", "edit-row");
		__builder.OpenElement(733, "label");
		__builder.AddAttribute(734, "class", "edit-field");
		__builder.AddContent(735, L["Prop_Min"]);
		__builder.OpenElement(736, "input");
		// The min and max inputs display Shown(vm.MinText) and store Taken(text), so both the
		// visible text and the stored text pass through those helpers. Decimals binds the raw text
		// unchanged.
		__builder.AddAttribute(737, "value", BindConverter.FormatValue(Shown(vm.MinText), culture: null));
		// A text input raises onchange when it loses focus or on Enter, not on every keystroke, so
		// the model changes once per edit.
		__builder.AddAttribute(738, "onchange", EventCallback.Factory.CreateBinder(this, RuntimeHelpers.CreateInferredBindSetter<string>((Action<string>)((text) => vm.MinText = Taken(text)), Shown(vm.MinText)), Shown(vm.MinText), culture: null));
		// Marks value as the attribute this binding updates, so the renderer keeps the DOM value
		// in step with the model after the change.
		__builder.SetUpdatesAttributeName("value");
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(739, "\r\n                ");
		__builder.OpenElement(740, "label");
		__builder.AddAttribute(741, "class", "edit-field");
		__builder.AddContent(742, L["Prop_Max"]);
		__builder.OpenElement(743, "input");
		__builder.AddAttribute(744, "value", BindConverter.FormatValue(Shown(vm.MaxText), culture: null));
		__builder.AddAttribute(745, "onchange", EventCallback.Factory.CreateBinder(this, RuntimeHelpers.CreateInferredBindSetter<string>((Action<string>)((text) => vm.MaxText = Taken(text)), Shown(vm.MaxText)), Shown(vm.MaxText), culture: null));
		__builder.SetUpdatesAttributeName("value");
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(746, "\r\n            ");
		__builder.OpenElement(747, "div");
		__builder.AddAttribute(748, "class", "edit-row");
		__builder.OpenElement(749, "label");
		__builder.AddAttribute(750, "class", "edit-field");
		__builder.AddContent(751, L["Prop_Unit"]);
		__builder.OpenComponent<TextField>(752);
		__builder.AddComponentParameter(753, "Value", RuntimeHelpers.TypeCheck<string>(vm.EngineeringUnit));
		__builder.AddComponentParameter(754, "ValueChanged", RuntimeHelpers.TypeCheck<EventCallback<string>>(EventCallback.Factory.Create<string>(this, (Action<string>)((text) => vm.EngineeringUnit = text))));
		__builder.CloseComponent();
		__builder.CloseElement();
		__builder.AddMarkupContent(755, "\r\n                ");
		__builder.OpenElement(756, "label");
		__builder.AddAttribute(757, "class", "edit-field");
		__builder.AddContent(758, L["Prop_Decimals"]);
		__builder.OpenElement(759, "input");
		__builder.AddAttribute(760, "value", BindConverter.FormatValue(vm.DecimalsText, culture: null));
		__builder.AddAttribute(761, "onchange", EventCallback.Factory.CreateBinder(this, (Action<string>)((__value) => vm.DecimalsText = __value), vm.DecimalsText, culture: null));
		__builder.SetUpdatesAttributeName("value");
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(762, "\r\n            ");
		__builder.OpenComponent<EditorDisplaySize>(763);
		// Passes the view model through its IDisplaySizeEditing interface, so EditorDisplaySize
		// reads and writes the size on vm.
		__builder.AddComponentParameter(764, "Vm", RuntimeHelpers.TypeCheck<IDisplaySizeEditing>(vm));
		__builder.CloseComponent();
		__builder.AddMarkupContent(765, "\r\n            ");
		__builder.OpenComponent<EditorScalarFormat>(766);
		// Format and DurationUnit are each bound as a value and changed pair, so
		// EditorScalarFormat can edit both on vm. Notice is read only, and nothing here writes
		// FormatNotice.
		__builder.AddComponentParameter(767, "Format", RuntimeHelpers.TypeCheck<ScalarDisplayFormat>(vm.Format));
		__builder.AddComponentParameter(768, "FormatChanged", RuntimeHelpers.TypeCheck<EventCallback<ScalarDisplayFormat>>(EventCallback.Factory.Create<ScalarDisplayFormat>(this, (Action<ScalarDisplayFormat>)((format) => vm.Format = format))));
		__builder.AddComponentParameter(769, "DurationUnit", RuntimeHelpers.TypeCheck<DurationUnit>(vm.DurationUnit));
		__builder.AddComponentParameter(770, "DurationUnitChanged", RuntimeHelpers.TypeCheck<EventCallback<DurationUnit>>(EventCallback.Factory.Create<DurationUnit>(this, (Action<DurationUnit>)((unit) => vm.DurationUnit = unit))));
		__builder.AddComponentParameter(771, "Notice", RuntimeHelpers.TypeCheck<string>(vm.FormatNotice));
		__builder.CloseComponent();
		__builder.AddMarkupContent(772, "\r\n            ");
		__builder.OpenElement(773, "label");
		__builder.AddAttribute(774, "class", "edit-field edit-toggle");
		__builder.OpenElement(775, "input");
		__builder.AddAttribute(776, "type", "checkbox");
		__builder.AddAttribute(777, "checked", vm.ShowValue);
		// ShowValue becomes true only when the event value is a boolean true. A missing or
		// non-boolean value turns it off.
		__builder.AddAttribute(778, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (Action<ChangeEventArgs>)((e) => vm.ShowValue = e.Value is bool shown && shown)));
		__builder.CloseElement();
		__builder.AddMarkupContent(779, "\r\n                ");
		__builder.OpenElement(780, "span");
		__builder.AddContent(781, L["Prop_WriteTheReading"]);
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(782, "\r\n            ");
		__builder.OpenElement(783, "label");
		__builder.AddAttribute(784, "class", "edit-field edit-toggle");
		__builder.OpenElement(785, "input");
		__builder.AddAttribute(786, "type", "checkbox");
		__builder.AddAttribute(787, "checked", vm.ShowScale);
		// Follows the same rule as the value toggle: ShowScale is true only for a boolean true
		// event value.
		__builder.AddAttribute(788, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (Action<ChangeEventArgs>)((e) => vm.ShowScale = e.Value is bool shown && shown)));
		__builder.CloseElement();
		__builder.AddMarkupContent(789, "\r\n                ");
		__builder.OpenElement(790, "span");
		__builder.AddContent(791, L["Prop_WriteTheEndsOfTheScale"]);
		__builder.CloseElement();
		__builder.CloseElement();
	};
}
