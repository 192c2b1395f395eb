/*
 * Renders the settings for one file-backed device as up to three cards and a fault note, built by
 * hand in BuildRenderTree. Each control reads a property of Device and routes its change through
 * Set, which asks Page whether editing is allowed, applies the change in place and then has Page
 * commit the device. A status snapshot from Page.ConnectorWorkspace.FileStatus is taken once per
 * render and only feeds read-only notes: the file in use, the inbox backlog and the values
 * detected for settings left on Automatic. Which cards and fields appear depends on FileDeviceMode
 * and on the Device flags ShowFileColumns, ShowFileWritesSwitch, ShowFileWriteSettings and
 * ShowFileHeaderText.
 */
using System;
using System.Collections.Generic;

using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Resources;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Connector
{
	// Settings cards for a file device: where its file lives, how the text is
	// read and, when writing is switched on, how it is written.
	public class FileDeviceCards : ComponentBase
	{
		/// <summary>
		/// Supplies the workspace status read during rendering and the edit gate and commit pair
		/// that Set calls around every change.
		/// </summary>
		[Parameter, EditorRequired]
		public Pages.Connector Page { get; set; } = null!;

		/// <summary>
		/// The node whose file settings every control reads and that Set mutates directly.
		/// </summary>
		[Parameter, EditorRequired]
		public DeviceNode Device { get; set; } = null!;

		/// <summary>
		/// Strings from the application layer, handed to the Device and ConnectorOptionNames
		/// helpers that build option names, notes and fault texts.
		/// </summary>
		[Inject]
		private IStringLocalizer<Lab.Desktop.Application.Resources.ConnectorStrings> LayerText { get; set; } = null!;

		/// <summary>
		/// Strings for this component's labels and notes; the indexer overloads with extra
		/// arguments fill placeholders in the localized text.
		/// </summary>
		[Inject]
		private IStringLocalizer<Resources.ConnectorStrings> L { get; set; } = null!;

		/// <summary>
		/// Sequence numbers are fixed literals so the diff can match frames between renders, and
		/// each branch has its own numbers; gaps in the numbering are harmless. Every OpenElement
		/// or OpenComponent must be matched by its Close call in the same order, or the frames of
		/// the following markup nest wrongly.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// Fetched once so every note in this render describes the same snapshot. It can be
			// null, so each later use checks it first or reads it through "?.".
			FileDeviceStatus status = Page.ConnectorWorkspace.FileStatus(Device);

			// File card
			builder.OpenElement(0, "div");
			// The file card covers the folder and name row, the mode and format row, and the
			// status lines below them.
			builder.AddAttribute(1, "class", "cn-card");
			builder.OpenElement(2, "div");
			builder.AddAttribute(3, "class", "cn-card-title");
			builder.AddContent(4, L["File_CardTitle"].Value);
			builder.CloseElement();

			builder.OpenElement(6, "div");
			builder.AddAttribute(7, "class", "cn-wrap cn-connection-fields");

			builder.OpenElement(8, "div");
			builder.AddAttribute(9, "class", "ui-field-stack");
			builder.AddAttribute(10, "style", "min-width:280px;flex:2 1 280px");
			builder.OpenComponent<LabelledField>(11);
			builder.AddComponentParameter(12, "Label", L["File_FolderLabel"].Value);
			builder.AddComponentParameter(13, "LabelClass", "cn-field-label");
			// LabelledField renders this fragment with its own builder, so these sequence numbers
			// are in a separate frame list, and Device is read when the child renders.
			builder.AddComponentParameter(14, "ChildContent", (RenderFragment)(field =>
			{
				field.OpenComponent<TextField>(15);
				// A null folder is shown as an empty string, so the text field never receives
				// null.
				field.AddComponentParameter(16, "Value", Device.FileFolder ?? string.Empty);
				field.AddComponentParameter(17, "Mono", true);
				field.AddComponentParameter(18, "CommitOnBlur", true);
				field.AddComponentParameter(19, "Placeholder", "C:\\TestMachine\\Logs");
				// Passing this as the receiver makes Blazor re-render this component after the
				// callback runs, so notes that depend on the changed value are rebuilt.
				field.AddComponentParameter(20, "ValueChanged",
					EventCallback.Factory.Create<string>(this, v => Set(() => Device.FileFolder = v)));
				field.CloseComponent();
			}));
			builder.CloseComponent();
			builder.OpenElement(22, "span");
			builder.AddAttribute(23, "class", "field-description");
			builder.AddContent(24, L["File_FolderNote"].Value);
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(26, "div");
			builder.AddAttribute(27, "class", "ui-field-stack");
			builder.AddAttribute(28, "style", "min-width:220px;flex:1 1 220px");
			builder.OpenComponent<LabelledField>(29);
			// The label follows the mode: Inbox reads the field as a pattern, and any other mode
			// reads it as a single name.
			builder.AddComponentParameter(30, "Label", Device.FileDeviceMode == FileDeviceMode.Inbox
				? L["File_PatternLabel"].Value
				: L["File_NameLabel"].Value);
			builder.AddComponentParameter(31, "LabelClass", "cn-field-label");
			builder.AddComponentParameter(32, "ChildContent", (RenderFragment)(field =>
			{
				field.OpenComponent<TextField>(33);
				field.AddComponentParameter(34, "Value", Device.FileName ?? string.Empty);
				field.AddComponentParameter(35, "Mono", true);
				field.AddComponentParameter(36, "CommitOnBlur", true);
				field.AddComponentParameter(37, "ValueChanged",
					EventCallback.Factory.Create<string>(this, v => Set(() => Device.FileName = v)));
				field.CloseComponent();
			}));
			builder.CloseComponent();
			builder.OpenElement(39, "span");
			builder.AddAttribute(40, "class", "field-description");
			// The note under the name comes from the device itself, using the application-layer
			// strings.
			builder.AddContent(41, Device.FileNameNote(LayerText));
			builder.CloseElement();
			// Resolves the name against the local current time. The preview line is added only
			// when a name comes back; null leaves only the note above.
			string? todayName = Device.FileNameAt(DateTime.Now);
			if (todayName != null)
			{
				builder.OpenElement(42, "span");
				builder.AddAttribute(43, "class", "field-description");
				builder.AddContent(44, L["File_NameToday", todayName].Value);
				builder.CloseElement();
			}
			// Closes the name stack and then the first row.
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(46, "div");
			builder.AddAttribute(47, "class", "cn-wrap cn-connection-fields");

			builder.OpenElement(48, "div");
			builder.AddAttribute(49, "class", "ui-field-stack");
			builder.OpenComponent<LabelledField>(50);
			builder.AddComponentParameter(51, "Label", L["File_ModeLabel"].Value);
			builder.AddComponentParameter(52, "LabelClass", "cn-field-label");
			builder.AddComponentParameter(53, "ChildContent", (RenderFragment)(field =>
			{
				field.OpenComponent<ComboBox<FileDeviceMode, FileDeviceMode>>(54);
				field.AddComponentParameter(55, "Class", "w-200");
				// The items are the mode values themselves, so the value selector below just
				// returns each item unchanged.
				field.AddComponentParameter(56, "Items", (IReadOnlyList<FileDeviceMode>)DeviceNode.FileModes);
				field.AddComponentParameter(57, "DisplaySelector",
					new Func<FileDeviceMode, string>(mode => ConnectorOptionNames.For(mode, LayerText)));
				field.AddComponentParameter(58, "ValueSelector", new Func<FileDeviceMode, FileDeviceMode>(mode => mode));
				field.AddComponentParameter(59, "Value", Device.FileDeviceMode);
				field.AddComponentParameter(60, "ValueChanged",
					EventCallback.Factory.Create<FileDeviceMode>(this, v => Set(() => Device.FileDeviceMode = v)));
				field.CloseComponent();
			}));
			builder.CloseComponent();
			builder.OpenElement(62, "span");
			builder.AddAttribute(63, "class", "field-description");
			// The Inbox note receives the literal "Processed" as its placeholder argument; every
			// other mode gets the single-file note.
			builder.AddContent(64, Device.FileDeviceMode == FileDeviceMode.Inbox
				? L["File_ModeInboxNote", "Processed"].Value
				: L["File_ModeSingleNote"].Value);
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(66, "div");
			builder.AddAttribute(67, "class", "ui-field-stack");
			builder.OpenComponent<LabelledField>(68);
			builder.AddComponentParameter(69, "Label", L["File_FormatLabel"].Value);
			builder.AddComponentParameter(70, "LabelClass", "cn-field-label");
			builder.AddComponentParameter(71, "ChildContent", (RenderFragment)(field =>
			{
				field.OpenComponent<ComboBox<FileContentFormat, FileContentFormat>>(72);
				field.AddComponentParameter(73, "Class", "w-200");
				field.AddComponentParameter(74, "Items", (IReadOnlyList<FileContentFormat>)DeviceNode.FileFormats);
				field.AddComponentParameter(75, "DisplaySelector",
					new Func<FileContentFormat, string>(format => ConnectorOptionNames.For(format, LayerText)));
				field.AddComponentParameter(76, "ValueSelector", new Func<FileContentFormat, FileContentFormat>(format => format));
				field.AddComponentParameter(77, "Value", Device.FileFormat);
				field.AddComponentParameter(78, "ValueChanged",
					EventCallback.Factory.Create<FileContentFormat>(this, v => Set(() => Device.FileFormat = v)));
				field.CloseComponent();
			}));
			builder.CloseComponent();
			builder.CloseElement();
			builder.CloseElement();

			// The in-use line appears only with a status and a non-empty FileInUse. Exists picks
			// between the plain text and the one saying the file is missing.
			if (status != null && status.FileInUse.Length > 0)
			{
				builder.OpenElement(79, "span");
				builder.AddAttribute(80, "class", "field-description");
				// role="status" marks the line as a live status region for assistive technology.
				builder.AddAttribute(81, "role", "status");
				builder.AddContent(82, status.Exists
					? L["File_InUse", status.FileInUse].Value
					: L["File_InUseMissing", status.FileInUse].Value);
				// When the name is written at run time, an extra line is added after a line break
				// inside the same span.
				if (status.NameWrittenAtRunTime)
				{
					builder.AddMarkupContent(83, "<br>");
					builder.OpenElement(84, "span");
					builder.AddContent(85, L["File_InUseWritten"].Value);
					builder.CloseElement();
				}
				builder.CloseElement();
			}

			// The backlog appears only in Inbox mode with a positive count. For example, a count
			// of 1 uses the singular text, and 3 passes 3 into File_InboxWaiting.
			if (status != null && status.InboxWaiting > 0 && Device.FileDeviceMode == FileDeviceMode.Inbox)
			{
				builder.OpenElement(86, "span");
				builder.AddAttribute(87, "class", "field-description");
				builder.AddAttribute(88, "role", "status");
				builder.AddContent(89, status.InboxWaiting == 1
					? L["File_InboxWaitingOne"].Value
					: L["File_InboxWaiting", status.InboxWaiting].Value);
				builder.CloseElement();
			}
			// Closes the file card; the status lines sit inside it after the two rows.
			builder.CloseElement();

			// Text card
			builder.OpenElement(91, "div");
			builder.AddAttribute(92, "class", "cn-card");
			builder.OpenElement(93, "div");
			builder.AddAttribute(94, "class", "cn-card-title");
			builder.AddContent(95, L["File_TextCardTitle"].Value);
			builder.CloseElement();

			builder.OpenElement(97, "div");
			builder.AddAttribute(98, "class", "cn-wrap cn-connection-fields");

			builder.OpenElement(99, "div");
			builder.AddAttribute(100, "class", "ui-field-stack");
			builder.OpenComponent<LabelledField>(101);
			builder.AddComponentParameter(102, "Label", L["File_EncodingLabel"].Value);
			builder.AddComponentParameter(103, "LabelClass", "cn-field-label");
			builder.AddComponentParameter(104, "ChildContent", (RenderFragment)(field =>
			{
				field.OpenComponent<ComboBox<FileTextEncoding, FileTextEncoding>>(105);
				field.AddComponentParameter(106, "Class", "w-200");
				field.AddComponentParameter(107, "Items", (IReadOnlyList<FileTextEncoding>)DeviceNode.FileEncodings);
				field.AddComponentParameter(108, "DisplaySelector",
					new Func<FileTextEncoding, string>(encoding => ConnectorOptionNames.For(encoding, LayerText)));
				field.AddComponentParameter(109, "ValueSelector", new Func<FileTextEncoding, FileTextEncoding>(encoding => encoding));
				field.AddComponentParameter(110, "Value", Device.FileEncoding);
				field.AddComponentParameter(111, "ValueChanged",
					EventCallback.Factory.Create<FileTextEncoding>(this, v => Set(() => Device.FileEncoding = v)));
				field.CloseComponent();
			}));
			builder.CloseComponent();
			// The detected encoding is shown only while the setting is Automatic. status?.Encoding
			// passes null when there is no status, and no note is added when FileAutomatic returns
			// null.
			if (Device.FileEncoding == FileTextEncoding.Automatic)
			{
				string? detectedEncoding = ConnectorOptionNames.FileAutomatic(status?.Encoding, LayerText);
				if (detectedEncoding != null)
				{
					builder.OpenElement(112, "span");
					builder.AddAttribute(113, "class", "field-description");
					builder.AddContent(114, detectedEncoding);
					builder.CloseElement();
				}
			}
			builder.CloseElement();

			// The separator field appears only when the device shows columns; its stack is opened
			// and closed entirely inside this branch.
			if (Device.ShowFileColumns)
			{
				builder.OpenElement(115, "div");
				builder.AddAttribute(116, "class", "ui-field-stack");
				builder.OpenComponent<LabelledField>(117);
				builder.AddComponentParameter(118, "Label", L["File_SeparatorLabel"].Value);
				builder.AddComponentParameter(119, "LabelClass", "cn-field-label");
				builder.AddComponentParameter(120, "ChildContent", (RenderFragment)(field =>
				{
					field.OpenComponent<ComboBox<FileFieldSeparator, FileFieldSeparator>>(121);
					field.AddComponentParameter(122, "Class", "w-160");
					field.AddComponentParameter(123, "Items", (IReadOnlyList<FileFieldSeparator>)DeviceNode.FileSeparators);
					field.AddComponentParameter(124, "DisplaySelector",
						new Func<FileFieldSeparator, string>(separator => ConnectorOptionNames.For(separator, LayerText)));
					field.AddComponentParameter(125, "ValueSelector", new Func<FileFieldSeparator, FileFieldSeparator>(separator => separator));
					field.AddComponentParameter(126, "Value", Device.FileSeparator);
					field.AddComponentParameter(127, "ValueChanged",
						EventCallback.Factory.Create<FileFieldSeparator>(this, v => Set(() => Device.FileSeparator = v)));
					field.CloseComponent();
				}));
				builder.CloseComponent();
				// The pattern both checks that status exists and unwraps the detected separator.
				// The detected value is named with For and then wrapped by FileAutomatic into the
				// note text.
				if (Device.FileSeparator == FileFieldSeparator.Automatic && status?.Separator is FileFieldSeparator detectedSeparator)
				{
					string? separatorNote = ConnectorOptionNames.FileAutomatic(ConnectorOptionNames.For(detectedSeparator, LayerText), LayerText);
					if (separatorNote != null)
					{
						builder.OpenElement(128, "span");
						builder.AddAttribute(129, "class", "field-description");
						builder.AddContent(130, separatorNote);
						builder.CloseElement();
					}
				}
				builder.CloseElement();
			}

			builder.OpenElement(131, "div");
			builder.AddAttribute(132, "class", "ui-field-stack");
			builder.OpenComponent<LabelledField>(133);
			builder.AddComponentParameter(134, "Label", L["File_DecimalLabel"].Value);
			builder.AddComponentParameter(135, "LabelClass", "cn-field-label");
			builder.AddComponentParameter(136, "ChildContent", (RenderFragment)(field =>
			{
				field.OpenComponent<ComboBox<FileDecimalSeparator, FileDecimalSeparator>>(137);
				field.AddComponentParameter(138, "Class", "w-160");
				field.AddComponentParameter(139, "Items", (IReadOnlyList<FileDecimalSeparator>)DeviceNode.FileDecimals);
				field.AddComponentParameter(140, "DisplaySelector",
					new Func<FileDecimalSeparator, string>(separator => ConnectorOptionNames.For(separator, LayerText)));
				field.AddComponentParameter(141, "ValueSelector", new Func<FileDecimalSeparator, FileDecimalSeparator>(separator => separator));
				field.AddComponentParameter(142, "Value", Device.FileDecimal);
				field.AddComponentParameter(143, "ValueChanged",
					EventCallback.Factory.Create<FileDecimalSeparator>(this, v => Set(() => Device.FileDecimal = v)));
				field.CloseComponent();
			}));
			builder.CloseComponent();
			// Same scheme as the separator: the note appears only under Automatic with a detected
			// value, and only if FileAutomatic returns text.
			if (Device.FileDecimal == FileDecimalSeparator.Automatic && status?.Decimal is FileDecimalSeparator detectedDecimal)
			{
				string? decimalNote = ConnectorOptionNames.FileAutomatic(ConnectorOptionNames.For(detectedDecimal, LayerText), LayerText);
				if (decimalNote != null)
				{
					builder.OpenElement(144, "span");
					builder.AddAttribute(145, "class", "field-description");
					builder.AddContent(146, decimalNote);
					builder.CloseElement();
				}
			}
			builder.CloseElement();

			// The header row field is also tied to ShowFileColumns, like the separator field.
			if (Device.ShowFileColumns)
			{
				builder.OpenElement(147, "div");
				builder.AddAttribute(148, "class", "ui-field-stack");
				builder.OpenComponent<LabelledField>(149);
				builder.AddComponentParameter(150, "Label", L["File_HeaderRowLabel"].Value);
				builder.AddComponentParameter(151, "LabelClass", "cn-field-label");
				builder.AddComponentParameter(152, "ChildContent", (RenderFragment)(field =>
				{
					field.OpenComponent<NumberField<int>>(153);
					field.AddComponentParameter(154, "Class", "w-90");
					// The bounds are given as double? values, limiting the header row to 0 through
					// 1000.
					field.AddComponentParameter(155, "Min", (double?)0d);
					field.AddComponentParameter(156, "Max", (double?)1000d);
					field.AddComponentParameter(157, "Value", Device.FileHeaderRow);
					field.AddComponentParameter(158, "ValueChanged",
						EventCallback.Factory.Create<int>(this, v => Set(() => Device.FileHeaderRow = v)));
					field.CloseComponent();
				}));
				builder.CloseComponent();
				builder.OpenElement(160, "span");
				builder.AddAttribute(161, "class", "field-description");
				builder.AddContent(162, L["File_HeaderRowNote"].Value);
				builder.CloseElement();
				builder.CloseElement();
			}
			// Closes the text row and then the text card.
			builder.CloseElement();
			builder.CloseElement();

			// Writing card
			if (Device.ShowFileWritesSwitch)
			{
				// Computed once. A non-null refusal disables the switch and replaces the on/off
				// note.
				string? writesRefusal = Device.FileWritesOffRefusal(LayerText);
				builder.OpenElement(163, "div");
				builder.AddAttribute(164, "class", "cn-card");
				builder.OpenElement(165, "div");
				builder.AddAttribute(166, "class", "cn-card-title");
				builder.AddContent(167, L["File_WritingCardTitle"].Value);
				builder.CloseElement();

				builder.OpenElement(169, "div");
				builder.AddAttribute(170, "class", "ui-field-stack");
				builder.OpenComponent<Switch>(171);
				builder.AddComponentParameter(172, "Value", Device.FileWrites);
				builder.AddComponentParameter(173, "Label", L["File_WritesLabel"].Value);
				builder.AddComponentParameter(174, "Disabled", writesRefusal != null);
				builder.AddComponentParameter(175, "ValueChanged",
					EventCallback.Factory.Create<bool>(this, v => Set(() => Device.FileWrites = v)));
				builder.CloseComponent();
				builder.OpenElement(177, "span");
				builder.AddAttribute(178, "class", "field-description");
				// The refusal text takes precedence. Without a refusal, the note follows the
				// current FileWrites value.
				builder.AddContent(179, writesRefusal ?? (Device.FileWrites
					? L["File_WritesOnNote"].Value
					: L["File_WritesOffNote"].Value));
				builder.CloseElement();
				builder.CloseElement();

				// The write settings row needs ShowFileWriteSettings, and the header text inside
				// it also needs ShowFileHeaderText.
				if (Device.ShowFileWriteSettings)
				{
					builder.OpenElement(180, "div");
					builder.AddAttribute(181, "class", "cn-wrap cn-connection-fields");
					if (Device.ShowFileHeaderText)
					{
						builder.OpenElement(182, "div");
						builder.AddAttribute(183, "class", "ui-field-stack");
						builder.AddAttribute(184, "style", "min-width:240px;flex:2 1 240px");
						builder.OpenComponent<LabelledField>(185);
						builder.AddComponentParameter(186, "Label", L["File_HeaderTextLabel"].Value);
						builder.AddComponentParameter(187, "LabelClass", "cn-field-label");
						builder.AddComponentParameter(188, "ChildContent", (RenderFragment)(field =>
						{
							field.OpenComponent<TextField>(189);
							// A null header text is shown as an empty string, in the same way as
							// the folder and name fields.
							field.AddComponentParameter(190, "Value", Device.FileHeaderText ?? string.Empty);
							field.AddComponentParameter(191, "Mono", true);
							field.AddComponentParameter(192, "CommitOnBlur", true);
							field.AddComponentParameter(193, "ValueChanged",
								EventCallback.Factory.Create<string>(this, v => Set(() => Device.FileHeaderText = v)));
							field.CloseComponent();
						}));
						builder.CloseComponent();
						builder.OpenElement(195, "span");
						builder.AddAttribute(196, "class", "field-description");
						builder.AddContent(197, L["File_HeaderTextNote"].Value);
						builder.CloseElement();
						builder.CloseElement();
					}

					builder.OpenElement(198, "div");
					builder.AddAttribute(199, "class", "ui-field-stack");
					builder.OpenComponent<LabelledField>(200);
					builder.AddComponentParameter(201, "Label", L["File_LineEndLabel"].Value);
					builder.AddComponentParameter(202, "LabelClass", "cn-field-label");
					builder.AddComponentParameter(203, "ChildContent", (RenderFragment)(field =>
					{
						field.OpenComponent<ComboBox<FileLineEnd, FileLineEnd>>(204);
						field.AddComponentParameter(205, "Class", "w-160");
						field.AddComponentParameter(206, "Items", (IReadOnlyList<FileLineEnd>)DeviceNode.FileLineEnds);
						field.AddComponentParameter(207, "DisplaySelector",
							new Func<FileLineEnd, string>(lineEnd => ConnectorOptionNames.For(lineEnd, LayerText)));
						field.AddComponentParameter(208, "ValueSelector", new Func<FileLineEnd, FileLineEnd>(lineEnd => lineEnd));
						field.AddComponentParameter(209, "Value", Device.FileLineEnd);
						field.AddComponentParameter(210, "ValueChanged",
							EventCallback.Factory.Create<FileLineEnd>(this, v => Set(() => Device.FileLineEnd = v)));
						field.CloseComponent();
					}));
					builder.CloseComponent();
					// The detected line ending is shown under the same rule as the separator and
					// decimal notes.
					if (Device.FileLineEnd == FileLineEnd.Automatic && status?.LineEnd is FileLineEnd detectedLineEnd)
					{
						string? lineEndNote = ConnectorOptionNames.FileAutomatic(ConnectorOptionNames.For(detectedLineEnd, LayerText), LayerText);
						if (lineEndNote != null)
						{
							builder.OpenElement(211, "span");
							builder.AddAttribute(212, "class", "field-description");
							builder.AddContent(213, lineEndNote);
							builder.CloseElement();
						}
					}
					// Closes the line-end stack and then the write settings row; the next close
					// ends the writing card.
					builder.CloseElement();
					builder.CloseElement();
				}
				builder.CloseElement();
			}

			// The fault note is drawn after the cards whatever the other flags are. role="alert"
			// makes assistive technology announce it.
			if (Device.FileFault != FileDeviceFault.None)
			{
				builder.OpenElement(214, "div");
				builder.AddAttribute(215, "class", "ui-note-caution");
				builder.AddAttribute(216, "role", "alert");
				builder.AddContent(217, Device.FileFaultText(LayerText));
				builder.CloseElement();
			}
		}

		/// <summary>
		/// Runs each change from a control as gate, mutate, commit. When Page refuses the edit,
		/// Device is left untouched and nothing is committed, so the next render passes the
		/// unchanged values back to the controls.
		/// </summary>
		private void Set(Action mutate)
		{
			if (Page.ConfigureEditRefused()) return;
			mutate();
			// Committing comes after the mutation, so Page receives the device with the new value
			// already applied.
			Page.CommitDeviceEdit(Device);
		}
	}
}
