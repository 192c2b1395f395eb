/*
 * Drives a dashboard button that, by its stored action kind, writes a preset value to a tag or
 * variable, sends a process run command, opens another dashboard, or runs a logic action. All
 * settings live in one immutable properties record that each setter replaces with a `with` copy,
 * then serializes and persists, raising change notices for the text and sizing that depend on it.
 * UpdateLive runs on each live tick and clears, then re-resolves, the target point or logic
 * action, so CanRun and RunAsync see the latest resolution. RunAsync captures that target, passes
 * it through the dispatch gate, runs the chosen branch and turns every outcome or exception into
 * feedback. Label ink comes from comparing the WCAG contrast of two fixed inks against each face
 * colour.
 */
namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

using System.Globalization;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Microsoft.Extensions.Localization;

/// <summary>
/// A button on the dashboard canvas: it writes a preset value, sends a process command,
/// opens a dashboard, or runs a logic action.
/// </summary>
public sealed class ButtonComponentViewModel : CommandComponentViewModel
{
    /// <summary>The relative luminance of the dark ink.</summary>
    private static readonly double DarkInkLuminance = Luminance(DarkInk);

    /// <summary>
    /// Static initializers run in textual order, but DarkInk and LightInk are constants substituted
    /// at compile time, so both luminances are ready even though the constants are declared below.
    /// </summary>
    private static readonly double LightInkLuminance = Luminance(LightInk);

    /// <summary>The dark label ink.</summary>
    private const string DarkInk = "#1A1A1A";

    /// <summary>The light label ink.</summary>
    private const string LightInk = "#F3F3F3";

    /// <summary>
    /// The console, dashboard service, logic runtime and localizer may each be null; the branches
    /// that need them check first, so a null console, for example, keeps a command button from ever
    /// running.
    /// </summary>
    private readonly IProcessRunConsole _console;
    private readonly IDashboardService _dashboards;
    private readonly ILogicRuntime _logic;
    private readonly IStringLocalizer _processText;
    /// <summary>
    /// An immutable record that is replaced, never changed in place, so the serialized copy
    /// persisted after each change matches what the getters read.
    /// </summary>
    private ButtonProperties _properties;
    /// <summary>
    /// Null when the stored address does not parse; ResolveTarget then reports failure without
    /// asking the address space.
    /// </summary>
    private LogicAddress _parsedAddress;
    /// <summary>
    /// Guid.Empty stands for nothing selected, both here and in _actionId; the public pickers
    /// expose it as null.
    /// </summary>
    private Guid _dashboardId;
    private Guid _actionId;
    /// <summary>
    /// The logic action resolved for _actionId, or null when none is picked, no runtime is
    /// available, or the registry no longer has that id.
    /// </summary>
    private ActionDefinition _action;
    /// <summary>
    /// The point resolved on the last live tick; reset to null at the start of every UpdateLive and
    /// whenever the action kind changes.
    /// </summary>
    private object _target;
    /// <summary>
    /// True only when the resolved target is a process command whose reading is good and reads
    /// true.
    /// </summary>
    private bool _commandReady;
    /// <summary>
    /// Held true for the length of a run so CanRun returns false while one is in flight.
    /// </summary>
    private bool _running;
    private string _commandBlockReason = string.Empty;
    private string _iconSearch = string.Empty;
    /// <summary>
    /// Filled lazily from the icon catalog; null means the next IconChoices read searches again.
    /// </summary>
    private IReadOnlyList<FluentIconGlyph> _iconChoices;
    private IReadOnlyList<ActionChoice> _actionChoices = [];
    private IReadOnlyList<DashboardChoice> _dashboardChoices = [];

    /// <summary>Builds from the stored properties.</summary>
    internal ButtonComponentViewModel(
        DashboardComponent component,
        ComponentDescriptor descriptor,
        ButtonProperties properties,
        IProcessRunConsole console,
        IDashboardService dashboards = null,
        ILogicRuntime logic = null,
        IStringLocalizer processText = null)
        : base(component, descriptor)
    {
        _console = console;
        _dashboards = dashboards;
        _logic = logic;
        _processText = processText;
        _properties = properties;
        // A failed parse leaves the address null rather than throwing.
        _parsedAddress = LogicAddress.TryParse(properties.Address);
        // Guid.TryParse sets the out field to Guid.Empty on failure, so a blank or malformed
        // stored id reads as no selection.
        Guid.TryParse(properties.DashboardId, out _dashboardId);
        Guid.TryParse(properties.ActionId, out _actionId);
    }

    public ButtonAction Action
    {
        get => _properties.Action;
        set
        {
            if (_properties.Action == value)
            {
                return;
            }

            _properties = _properties with { Action = value };
            // The resolved target, action and readiness belonged to the old kind; clearing them
            // keeps the new kind from acting on them until the next UpdateLive resolves afresh.
            _target = null;
            _action = null;
            _commandReady = false;
            CommandBlockReason = string.Empty;
            OnPropertyChanged(nameof(Action));
            // ButtonText switches on the action kind, so the text and its reserved width both
            // change.
            OnPropertyChanged(nameof(ButtonText));
            OnPropertyChanged(nameof(TextReserve));
            // Each setter persists the whole serialized record, not just the changed field.
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>The logic address of the target point.</summary>
    public string Address
    {
        get => _properties.Address;
        set
        {
            if (_properties.Address == value)
            {
                return;
            }

            _properties = _properties with { Address = value };
            // Only the parse is refreshed here; the new point itself is resolved on the next
            // UpdateLive.
            _parsedAddress = LogicAddress.TryParse(value);
            OnPropertyChanged(nameof(Address));
            OnPropertyChanged(nameof(ButtonText));
            OnPropertyChanged(nameof(TextReserve));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>The operator-facing label; blank reads the point, the destination, or the action name.</summary>
    public string Label
    {
        get => _properties.Label;
        set
        {
            if (_properties.Label == value)
            {
                return;
            }

            _properties = _properties with { Label = value };
            OnPropertyChanged(nameof(Label));
            OnPropertyChanged(nameof(ButtonText));
            OnPropertyChanged(nameof(TextReserve));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>The preset value a value button writes.</summary>
    public string Value
    {
        get => _properties.Value;
        set
        {
            if (_properties.Value == value)
            {
                return;
            }

            _properties = _properties with { Value = value };
            // The button text never shows the preset value, so no text or size notice is needed.
            OnPropertyChanged(nameof(Value));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public Guid? SelectedDashboardId
    {
        // Maps the Guid.Empty sentinel to null so a picker shows no selection.
        get => _dashboardId == Guid.Empty ? null : _dashboardId;
        set
        {
            var id = value ?? Guid.Empty;
            if (_dashboardId == id)
            {
                return;
            }

            _dashboardId = id;
            // Stores an empty string for no selection, which the constructor's TryParse turns back
            // into Guid.Empty on reload.
            _properties = _properties with { DashboardId = id == Guid.Empty ? string.Empty : id.ToString() };
            OnPropertyChanged(nameof(SelectedDashboardId));
            OnPropertyChanged(nameof(ButtonText));
            OnPropertyChanged(nameof(TextReserve));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public Guid? SelectedActionId
    {
        get => _actionId == Guid.Empty ? null : _actionId;
        set
        {
            var id = value ?? Guid.Empty;
            if (_actionId == id)
            {
                return;
            }

            _actionId = id;
            // Clearing _action first makes ResolveAction's reference check see a change whenever
            // the new id resolves; with no runtime at all it returns early and the text reads as
            // missing until one appears.
            _action = null;
            ResolveAction();
            _properties = _properties with { ActionId = id == Guid.Empty ? string.Empty : id.ToString() };
            OnPropertyChanged(nameof(SelectedActionId));
            OnPropertyChanged(nameof(ButtonText));
            OnPropertyChanged(nameof(TextReserve));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public string ColorLight
    {
        get => _properties.ColorLight;
        set
        {
            // Input that TryReadColor rejects leaves the colour as it is; the equality check
            // compares the face it returns rather than the raw input.
            if (!TryReadColor(value, out var face) || _properties.ColorLight == face)
            {
                return;
            }

            _properties = _properties with { ColorLight = face };
            OnPropertyChanged(nameof(ColorLight));
            // The ink under this face is derived from it, so it is re-announced with it.
            OnPropertyChanged(nameof(InkLight));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public string ColorDark
    {
        get => _properties.ColorDark;
        set
        {
            if (!TryReadColor(value, out var face) || _properties.ColorDark == face)
            {
                return;
            }

            _properties = _properties with { ColorDark = face };
            OnPropertyChanged(nameof(ColorDark));
            OnPropertyChanged(nameof(InkDark));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>The label ink under the light face: dark or light, whichever of the pair reads better.</summary>
    public string InkLight => ReadableInk(_properties.ColorLight);

    /// <summary>The label ink under the dark face.</summary>
    public string InkDark => ReadableInk(_properties.ColorDark);

    /// <summary>The glyph over the label; blank leaves the label alone.</summary>
    public string Glyph
    {
        get => _properties.Glyph;
        set
        {
            if (_properties.Glyph == value)
            {
                return;
            }

            _properties = _properties with { Glyph = value };
            OnPropertyChanged(nameof(Glyph));
            // HasGlyph is derived from the glyph and must be re-announced with it.
            OnPropertyChanged(nameof(HasGlyph));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>
    /// Any non-empty string shows a glyph; the empty string means none.
    /// </summary>
    public bool HasGlyph => _properties.Glyph.Length > 0;

    /// <summary>The query over the bundled catalog; the icon picker lists the matches.</summary>
    public string IconSearch
    {
        get => _iconSearch;
        set
        {
            // SetField reports whether the query changed; only then is the cached list dropped and
            // re-announced, so repeating a query does no new search.
            if (SetField(ref _iconSearch, value))
            {
                _iconChoices = null;
                OnPropertyChanged(nameof(IconChoices));
            }
        }
    }

    /// <summary>
    /// The search runs on the first read after a query change and its result is reused until the
    /// next change.
    /// </summary>
    public IReadOnlyList<FluentIconGlyph> IconChoices => _iconChoices ??= FluentIconCatalog.Search(_iconSearch);

    /// <summary>
    /// Picks the ink with the better contrast over the face; on a tie the dark ink wins.
    /// </summary>
    private static string ReadableInk(string face)
    {
        // Worked example: a white face #FFFFFF has luminance 1; the dark ink is about 0.0103 and
        // the light ink about 0.896, giving contrasts of about 17.4 and 1.11, so dark ink is
        // picked. For black #000000 they are about 1.21 and 18.9, so light ink is picked.
        var luminance = Luminance(face);
        return Contrast(luminance, DarkInkLuminance) >= Contrast(luminance, LightInkLuminance)
            ? DarkInk
            : LightInk;
    }

    /// <summary>
    /// Max over min makes the ratio at least 1 whatever the argument order; the 0.05 offset keeps a
    /// black face of luminance 0 from dividing by zero.
    /// </summary>
    private static double Contrast(double first, double second) =>
        (Math.Max(first, second) + 0.05) / (Math.Min(first, second) + 0.05);

    /// <summary>Relative luminance of a #RRGGBB colour by the WCAG definition; anything else reads as light.</summary>
    private static double Luminance(string color)
    {
        // Anything not exactly seven characters starting with '#', such as a three-digit short
        // form, gets luminance 1 as if white, and so receives dark ink.
        if (color.Length != 7 || color[0] != '#')
        {
            return 1;
        }

        // Red, green and blue sit at offsets 1, 3 and 5 and are weighted 0.2126, 0.7152 and 0.0722
        // as in the WCAG formula.
        return (0.2126 * Channel(color, 1)) + (0.7152 * Channel(color, 3)) + (0.0722 * Channel(color, 5));
    }

    private static double Channel(string color, int offset)
    {
        // Reads the two hex digits at the offset; a pair that does not parse, such as "ZZ", counts
        // as a fully bright channel.
        if (!int.TryParse(
                color.AsSpan(offset, 2),
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture,
                out var channel))
        {
            return 1;
        }

        // Scales the 0 to 255 byte to 0 to 1, then undoes the sRGB gamma: linear up to 0.04045, a
        // 2.4 power above it. For example 0x1A is 26/255, about 0.102, which lies above the cutoff
        // and becomes about 0.0103.
        var linear = channel / 255.0;
        return linear <= 0.04045 ? linear / 12.92 : Math.Pow((linear + 0.055) / 1.055, 2.4);
    }

    /// <summary>The action editor's pickable list, refreshed from the live registry on refresh.</summary>
    public IReadOnlyList<ActionChoice> ActionChoices
    {
        get => _actionChoices;
        // Only ResolveAction sets this, and SetField raises the change notice.
        private set => SetField(ref _actionChoices, value);
    }

    /// <summary>The dashboard pickers' choices, loaded on the editor's open.</summary>
    public IReadOnlyList<DashboardChoice> DashboardChoices
    {
        get => _dashboardChoices;
        // Set only by LoadEditorAsync.
        private set => SetField(ref _dashboardChoices, value);
    }

    /// <summary>
    /// What the button reads: the label; else the destination, the action's name, or the point name.
    /// </summary>
    public string ButtonText
    {
        get
        {
            // A non-empty label always wins over the derived text.
            if (Label.Length > 0)
            {
                return Label;
            }

            // For a logic action, no picked id reads as no action while a picked id the registry
            // cannot resolve reads as missing; value and command buttons show the last segment of
            // the parsed address, or the no-point text when there is no parse or it has no
            // segments.
            return _properties.Action switch
            {
                ButtonAction.OpenDashboard => DestinationName(),
                ButtonAction.RunLogicAction => _action?.Name
                    ?? (_actionId == Guid.Empty ? Say("Button_NoAction") : Say("Button_Missing")),
                _ => _parsedAddress is { Segments.Count: > 0 }
                    ? _parsedAddress.Segments[^1]
                    : Say("Button_NoPoint"),
            };
        }
    }

    /// <summary>
    /// Recomputed from ButtonText on each read, which is why every text notice is paired with one
    /// for this.
    /// </summary>
    public double TextReserve => DisplayReserve.ForText(ButtonText);

    private string DestinationName()
    {
        if (_dashboardId == Guid.Empty)
        {
            return Say("Button_NoDashboard");
        }

        // The navigator's name is tried first, then the choices loaded for the editor; only when
        // both fail does the text read as missing.
        return Navigator?.NameOf(_dashboardId)
            ?? DashboardChoices.FirstOrDefault(choice => choice.Id == _dashboardId)?.Name
            ?? Say("Button_Missing");
    }

    /// <summary>
    /// Whether the action can run now: a write needs a writable target, a command needs a ready
    /// command point, a dashboard needs a destination, and a logic action must be enabled.
    /// </summary>
    public bool CanRun() =>
        !_running
        && CanOperate
        && _properties.Action switch
        {
            ButtonAction.WriteValue => Runtime is not null && ToggleComponentViewModel.IsWritable(_target),
            ButtonAction.CommandPoint => _console is not null
                && _target is ProcessCommandTarget
                && _commandReady,
            ButtonAction.OpenDashboard => Navigator is not null && _dashboardId != Guid.Empty,
            ButtonAction.RunLogicAction => Runtime is not null && _action is { Enabled: true },
            _ => false,
        };

    /// <summary>Loads the pickers when the editor opens: every dashboard but model screens.</summary>
    public async Task LoadEditorAsync()
    {
        // Without a dashboard service the pickers stay empty.
        if (_dashboards is null)
        {
            return;
        }

        var dashboards = await _dashboards
            .GetDashboardsAsync();

        // Model screens are left out of the destination list.
        DashboardChoices = [.. dashboards
            .Where(dashboard => !dashboard.IsModelScreen)
            .Select(dashboard => new DashboardChoice(dashboard.Id, dashboard.Name))];

        // A destination name may now come from the fresh choices, so the text is re-announced.
        OnPropertyChanged(nameof(ButtonText));
        OnPropertyChanged(nameof(TextReserve));
    }

    /// <summary>Why the unit refuses now, for a command button on the point's own unit; empty otherwise.</summary>
    public string CommandBlockReason
    {
        // Only ResolveTarget fills this; UpdateLive and an action-kind change clear it.
        get => _commandBlockReason;
        private set => SetField(ref _commandBlockReason, value);
    }

    /// <summary>
    /// Nothing extra happens on a change of permission; CanRun reads CanOperate each time it is
    /// asked.
    /// </summary>
    protected override void OnCanOperateChanged()
    {
    }

    /// <summary>
    /// The authorization gate judges the target from the latest live tick.
    /// </summary>
    protected override object CurrentAuthorizationTarget => _target;

    /// <summary>
    /// Runs the button's action once when permitted and reports the outcome as feedback.
    /// </summary>
    public async Task RunAsync()
    {
        // The target the gate decided on is captured once: the run sends this value, never a fresh read.
        var target = _target;
        // When the gate refuses, no run starts and _running stays false.
        if (!AuthorizeDispatch(target))
        {
            return;
        }

        // Set before the first await so CanRun reports false for the whole run; the finally block
        // clears it even when a branch throws.
        _running = true;
        try
        {
            switch (_properties.Action)
            {
                case ButtonAction.CommandPoint:
                {
                    // The captured value is checked again, since only a process command target can
                    // go to the console.
                    if (target is ProcessCommandTarget command && _console is not null)
                    {
                        await _console
                            .ExecuteAsync(command.UnitId, command.Command, "Dashboard", DispatchActor);
                        // On success the feedback is the command's localized word, or empty when
                        // there is no localizer.
                        SetFeedback(CommandWord(command.Command));
                    }

                    break;
                }

                case ButtonAction.WriteValue:
                {
                    await WritePresetAsync(target);
                    break;
                }

                case ButtonAction.OpenDashboard:
                {
                    OpenDashboard();
                    break;
                }

                case ButtonAction.RunLogicAction:
                {
                    // Unlike the point branches, this uses the action held in the field at run
                    // time rather than a captured copy.
                    if (Runtime is not null && _action is { } action)
                    {
                        var run = await Runtime
                            .RunActionAsync(action, "Dashboard");

                        // Success reports the duration in whole milliseconds, truncated, so 12.7
                        // ms reads as 12; failure shows the runtime's error, or a generic text
                        // when it gives none.
                        SetFeedback(
                            run.Success
                                ? Say("Button_RanIn", (int)run.Duration.TotalMilliseconds)
                                : run.Error ?? Say("Button_RunFailed"),
                            isError: !run.Success);
                    }

                    break;
                }
            }
        }
        catch (Exception error)
        {
            // Any exception from a branch ends as error feedback instead of reaching the caller.
            SetFeedback(FailureText(error, _processText), isError: true);
        }
        finally
        {
            _running = false;
        }
    }

    /// <summary>
    /// Without a localizer the feedback word is empty.
    /// </summary>
    private string CommandWord(ProcessRunCommand command) =>
        _processText is null
            ? string.Empty
            : ProcessOptionNames.For(command, _processText);

    /// <summary>
    /// Writes the preset value to a tag or a variable through the write funnel; every refusal
    /// shows as feedback.
    /// </summary>
    private async Task WritePresetAsync(object target)
    {
        // The station's decimal convention is read once and used for both the number conversion
        // and the limit check.
        var station = StationDecimal.Of(Localization);
        // A blank or whitespace preset becomes null and is passed on as null; otherwise
        // surrounding spaces are trimmed, so " 3,5 " becomes "3,5".
        var text = string.IsNullOrWhiteSpace(Value) ? null : Value.Trim();

        // A number typed in the station's decimal mark is brought to the invariant form first.
        var sent = text is not null && HoldsNumber(target)
            ? StationDecimal.Take(text, station)
            : text;

        // Only a variable or a tag with a runtime present is written; any other target, or no
        // runtime, ends with neither a write nor feedback.
        switch (target)
        {
            case VariableDefinition variable when Runtime is { } runtime:
            {
                // The value must fit the variable's output type.
                if (sent is not null && variable.CoerceToOutputType(sent) is null)
                {
                    // The refusal names the text and the variable's output category.
                    SetFeedback(
                        Say("Input_NotThatCategory", sent ?? string.Empty, CategoryWord(variable.OutputType)),
                        isError: true);
                    return;
                }

                // A value that fits the type may still be refused as a fraction for a whole-number
                // output.
                var fraction = Fraction(variable, sent);
                if (fraction is not null)
                {
                    SetFeedback(fraction, isError: true);
                    return;
                }

                // The write goes through the runtime with the "Operator" source, and Report turns
                // its outcome into feedback.
                var outcome = await runtime
                    .WriteMemoryAsync(variable, sent, "Operator");
                Report(outcome);
                break;
            }

            case Tag tag when Runtime is { } runtime:
            {
                // Converts the text into the tag's engineering value; null means it does not
                // convert, and the refusal names the tag's OPC UA type.
                var engineering = PointCommand.EngineeringOf(tag, sent);
                if (engineering is null)
                {
                    SetFeedback(Say("Input_NotThatType", sent ?? string.Empty, tag.OpcUaType), isError: true);
                    return;
                }

                // A whole-number point refuses a fraction.
                var fraction = Fraction(tag, sent);
                if (fraction is not null)
                {
                    SetFeedback(fraction, isError: true);
                    return;
                }

                // The tag's configured limits.
                if (ValueConversion.ToReal(engineering) is { } value
                    && TagLimits.Refusal(tag, value, Words, station) is { } limit)
                {
                    // Limits are checked only when the engineering value has a real-number form;
                    // otherwise the write goes ahead without this check.
                    SetFeedback(limit, isError: true);
                    return;
                }

                // Reached only after the type, fraction and limit checks all pass.
                var outcome = await runtime.WriteTagAsync(tag, engineering, "Operator");
                Report(outcome);
                break;
            }
        }
    }

    /// <summary>The refusal for a fraction sent to a whole-number point; null when there is none.</summary>
    private string Fraction(object target, string text)
    {
        // Text with no number form yields no refusal here, leaving the type checks to decide.
        if (ValueConversion.ToReal(text) is not { } candidate)
        {
            return null;
        }

        // IntegerPoint decides from the target and the parsed number whether a fraction is
        // refused.
        return IntegerPoint.Refusal(target, candidate, Words, StationDecimal.Of(Localization));
    }

    /// <summary>A tag or an output variable: the two targets that carry the typed form here.</summary>
    private static bool HoldsNumber(object target) => target switch
    {
        Tag tag => OpcUaClrType.IsNumeric(tag.OpcUaType),
        VariableDefinition variable => variable.OutputType is ApplicationDataType.Integer
            or ApplicationDataType.Real,
        _ => false,
    };

    private void Report(LogicWriteOutcome outcome)
    {
        // A written outcome reads as written; otherwise the refusal text for the outcome is shown
        // as an error.
        SetFeedback(
            outcome.Written
                ? Say("Button_Written")
                : PointCommand.RefusalText(outcome, Words),
            isError: !outcome.Written);
    }

    private void OpenDashboard()
    {
        // A missing navigator, no chosen destination and a navigator that reports failure all end
        // in the same unavailable feedback.
        if (Navigator is null || _dashboardId == Guid.Empty || !Navigator.Open(_dashboardId))
        {
            SetFeedback(Say("Button_DashboardUnavailable"), isError: true);
        }
    }

    public override void UpdateLive(ILogicAddressSpace addressSpace, DateTimeOffset now)
    {
        // Old feedback is expired before anything else on each tick.
        ExpireStaleFeedback(now);
        // Every tick starts from a blank resolution, so a point that vanished from the address
        // space cannot leave a stale target behind.
        _target = null;
        _commandReady = false;
        CommandBlockReason = string.Empty;

        // Only value and command buttons depend on a point; for other kinds no address is resolved
        // and unresolved stays false.
        var pointsNeedResolution = _properties.Action is ButtonAction.CommandPoint or ButtonAction.WriteValue;
        var unresolved = pointsNeedResolution
            && !ResolveTarget(addressSpace);

        if (_properties.Action == ButtonAction.RunLogicAction)
        {
            // Logic actions are re-resolved each tick so a rename or removal in the registry
            // reaches the text and the picker.
            ResolveAction();
        }

        // A bad reading is reported only for a point-based button whose resolution failed and
        // whose address is bound.
        ReportBadReading(unresolved && IsBound(_properties.Address));
    }

    private bool ResolveTarget(ILogicAddressSpace addressSpace)
    {
        if (_parsedAddress is null)
        {
            return false;
        }

        // An address the space cannot resolve counts as unresolved and leaves _target null.
        if (addressSpace.Resolve(_parsedAddress) is not { } handle)
        {
            return false;
        }

        handle.Refresh();
        _target = handle.Target;
        // The handle's quality is the return value for every target type.
        var good = handle.Good();

        // Non-command targets need no readiness; the result is just the quality.
        if (_target is not ProcessCommandTarget command)
        {
            return good;
        }

        // Ready only when the reading is good and its value converts to true; a value that does
        // not convert to a boolean counts as not ready.
        _commandReady = good && (ValueConversion.ToBool(handle.ReadValue()) ?? false);
        // The console's block reason is shown only when the command is not ready and its command
        // value is the enum's default.
        if (!_commandReady && command.Command == default)
        {
            CommandBlockReason = _console?.RuntimeOperationBlockReason ?? string.Empty;
        }

        return good;
    }

    /// <summary>Resolves the action through the live engine's registry, so a rename or removal wakes the unresolved wording.</summary>
    private void ResolveAction()
    {
        // The live Runtime is preferred over the injected logic runtime; with neither, the current
        // action and choices stay as they are.
        if ((Runtime ?? _logic) is not { } runtime)
        {
            return;
        }

        // No picked id resolves to null without asking the registry.
        var current = _actionId == Guid.Empty
            ? null
            : runtime.ResolveActionById(_actionId);
        // A reference comparison, so only a different object from the registry, or its
        // disappearance, raises the text notices.
        if (!ReferenceEquals(current, _action))
        {
            _action = current;
            OnPropertyChanged(nameof(ButtonText));
            OnPropertyChanged(nameof(TextReserve));
        }

        // The picker list follows the registry itself; the name check alone would freeze a dead
        // action in the editor after a removal.
        var actions = runtime.Actions;
        // Counts are compared first, then ids and names pairwise in order, stopping at the first
        // difference; the list is rebuilt only when something differs, so an unchanged registry
        // raises no picker notice.
        var changed = actions.Count != ActionChoices.Count;
        for (var index = 0; !changed && index < actions.Count; index++)
        {
            changed = ActionChoices[index].Id != actions[index].Id
                || ActionChoices[index].Name != actions[index].Name;
        }

        if (changed)
        {
            ActionChoices = [.. actions.Select(action => new ActionChoice(action.Id, action.Name))];
        }
    }

    protected override (DisplaySizeMode Mode, int FontSize) SizeDeclaration
    {
        // Size mode and font size live in the same record as every other setting.
        get => (_properties.SizeMode, _properties.FontSizePoints);
        set
        {
            // No equality check here: each assignment persists, even an unchanged one.
            _properties = _properties with { SizeMode = value.Mode, FontSizePoints = value.FontSize };
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }
}
