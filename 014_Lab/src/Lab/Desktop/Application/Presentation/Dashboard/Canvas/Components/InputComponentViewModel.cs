using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Application.Shell;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// The component an operator types a value into. Its face is the place
/// being written and a box a person types into; pressing Write is the
/// ONLY thing that changes the value — never the box itself and never
/// an address being typed. A tag, a logic variable, a staged process
/// field and a run comment each take the one authorised write; a value
/// that does not fit the point is refused with the reason.
/// </summary>
public sealed class InputComponentViewModel : CommandComponentViewModel
{
    private readonly IProcessRunConsole? _console;
    private readonly IStringLocalizer? _processText;
    private InputProperties _properties;
    private LogicAddress? _parsedAddress;
    private object? _target;
    private InputEntry _entry;
    private bool _writing;
    /// <summary>
    /// The standing caution about how the decimals setting was taken —
    /// one line beside the draft, or blank.
    /// </summary>
    private string? _formatNotice;
    private InputEntryKind _entryKind;
    private string _editNotice = string.Empty;

    internal InputComponentViewModel(
        DashboardComponent component,
        ComponentDescriptor descriptor,
        InputProperties properties,
        IProcessRunConsole? console = null,
        IStringLocalizer? processText = null)
        : base(component, descriptor)
    {
        _console = console;
        _processText = processText;
        _properties = properties;
        _parsedAddress = LogicAddress.TryParse(properties.Address);
        ApplyEntry();
    }

    public string Address
    {
        get => _properties.Address;
        set
        {
            if (_properties.Address == value)
                return;
            _properties = _properties with { Address = value };
            _parsedAddress = LogicAddress.TryParse(value);
            _target = null;
            OnPropertyChanged();
            ApplyEntry();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>
    /// The wanted band's edges, one per page — a blank edge is an OPEN end.
    /// Commit-on-change exactly like Address.
    /// </summary>
    public string MinimumText
    {
        get => Write(_properties.Minimum);
        set
        {
            // A blank box reads as a null edge, which is a valid open end and is written; only
            // text that is not a finite invariant-culture number is refused.
            if (!TryReadEdge(value, out var edge) || _properties.Minimum == edge)
            {
                // An unreadable edge writes nothing; re-show the value that
                // stands, so the box is honest about what was kept.
                OnPropertyChanged();
                return;
            }
            _properties = _properties with { Minimum = edge };
            OnPropertyChanged();
            // The entry is rebuilt before the properties are persisted, so the entry sentence and
            // the backwards-band notice follow the new edge at once.
            ApplyEntry();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public string MaximumText
    {
        get => Write(_properties.Maximum);
        set
        {
            if (!TryReadEdge(value, out var edge) || _properties.Maximum == edge)
            {
                OnPropertyChanged();
                return;
            }
            _properties = _properties with { Maximum = edge };
            OnPropertyChanged();
            ApplyEntry();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>
    /// How many places a figure may carry — none, or 0..15. A value outside
    /// that range is clamped and the notice says what was kept.
    /// </summary>
    public string DecimalsText
    {
        get => _properties.Decimals is { } d
            ? d.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : string.Empty;
        set
        {
            // Text that cannot be read returns here before the notice is touched, so the last
            // clamp notice stays up.
            if (!NumericField.TryTakeOptional(value, 0, 15,
                    out var edge, out var clamped))
            {
                OnPropertyChanged();
                return;
            }
            // A clamped value still goes on to be written; for example, 20 is kept as 15 and the
            // notice names 0, 15 and the 15 that was kept. A value that is not clamped clears the
            // notice.
            Formatted(clamped
                ? Say("Input_DecimalsTaken", NumericField.Write(0),
                    NumericField.Write(15), NumericField.Write(edge!.Value))
                : null);
            // The notice is set before this equality check, so typing an out-of-range value that
            // clamps to the current setting still shows what was kept.
            if (_properties.Decimals == edge)
            {
                OnPropertyChanged();
                return;
            }
            _properties = _properties with { Decimals = edge };
            OnPropertyChanged();
            ApplyEntry();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public string? FormatNotice => _formatNotice;

    private void Formatted(string? notice)
    {
        if (_formatNotice == notice)
            return;
        _formatNotice = notice;
        OnPropertyChanged(nameof(FormatNotice));
    }

    /// <summary>
    /// A standing caution when the configured band is backwards — its
    /// minimum above its maximum.
    /// </summary>
    public string EditNotice
    {
        get => _editNotice;
        private set
        {
            if (SetField(ref _editNotice, value)) OnPropertyChanged(nameof(HasEditNotice));
        }
    }

    public bool HasEditNotice => _editNotice.Length > 0;

    // ----------------------------------------- what the address's value IS

    /// <summary>
    /// What the address stands at, which is what the operator is shown — and
    /// the ONE ruling for how to take and how to write: a whole number, a
    /// figure with its places, a word, a flag.
    /// </summary>
    public InputEntryKind Entry => _entryKind;

    public bool WritesFlag => _entryKind == InputEntryKind.Flag;

    public bool ReadsNumber => _entryKind is InputEntryKind.WholeNumber or InputEntryKind.DecimalNumber;

    /// <summary>
    /// The draft box's soft-keyboard hint — the digits of the KIND being
    /// written.
    /// </summary>
    public string InputMode => _entryKind switch
    {
        InputEntryKind.WholeNumber => "numeric",
        InputEntryKind.DecimalNumber => "decimal",
        _ => "text",
    };

    /// <summary>
    /// What kind of thing this point takes and the band it takes it in —
    /// one sentence under the draft box, rebuilt whenever the entry is
    /// rebuilt. Empty until an address is named, so a fresh box says
    /// nothing about a point it does not have.
    /// </summary>
    public string EntrySentence
    {
        get => _entrySentence;
        private set => SetField(ref _entrySentence, value);
    }

    private string _entrySentence = string.Empty;

    /// <summary>The draft in the box — what Write takes.</summary>
    public string Text
    {
        get => _text;
        set => SetField(ref _text, value);
    }

    private string _text = string.Empty;

    /// <summary>
    /// A staged field or a comment needs only the run console; a tag or variable needs the runtime
    /// and a target that passes the toggle's writability check. While a write is in flight, every
    /// write is refused.
    /// </summary>
    public bool CanWrite() =>
        !_writing && CanOperate && (_target is ProcessStagedFieldTarget or ProcessCommentTarget
            ? _console is not null
            : Runtime is not null
                && ToggleComponentViewModel.IsWritable(_target));

    /// <inheritdoc />
    protected override void OnCanOperateChanged()
    {
    }

    /// <inheritdoc />
    protected override object? CurrentAuthorizationTarget => _target;

    public async Task WriteAsync()
    {
        // The target is captured once because UpdateLive replaces _target on every tick.
        // Authorisation and the write must both act on the point that was resolved when the press
        // came in.
        var boundTo = _target;
        if (!AuthorizeDispatch(boundTo))
            return;

        // A blank or whitespace-only draft becomes null, not an empty string, and that null is
        // what reaches the runtime, the staged field or the comment check.
        var raw = string.IsNullOrWhiteSpace(Text) ? null : Text.Trim();

        object? engineeringValue = raw;
        // Only number entries are parsed and band-checked here; text and flag entries keep the
        // trimmed raw string.
        if (_entry.IsNumber)
        {
            // A number is taken by the entry's own kind and band before the
            // runtime ever sees it; a refusal names the reason.
            if (!_entry.TryTake(raw, Words, StationDecimal.Of(Localization),
                    out var number, out var refused))
            {
                SetFeedback(refused, isError: true);
                return;
            }
            engineeringValue = number;
        }

        // The flag is raised only after validation, so an early refusal above never leaves
        // CanWrite blocked. The finally block clears it on every path out of the try.
        _writing = true;
        try
        {
            // A tag address is written through the runtime — converted
            // against the tag's OPC UA type first.
            if (boundTo is Tag tag)
            {
                var runtime = Runtime;
                if (runtime is null)
                    return;

                // A whole number hands the raw digits to the tag conversion instead of the parsed
                // value, as long as they read as a whole number into an Int128. This keeps digits
                // that the parsed engineering value might not carry exactly.
                Int128 wholeNumber = default;
                var value = _entry.Kind == InputEntryKind.WholeNumber
                            && ValueConversion.TryGetWholeNumber(raw, out wholeNumber)
                    ? raw
                    : engineeringValue;
                var typed = PointCommand.EngineeringOf(tag, value);
                if (typed is null)
                {
                    SetFeedback(Say("Input_NotThatType", raw ?? string.Empty, tag.OpcUaType!), isError: true);
                    return;
                }
                var tagOutcome = await runtime.WriteTagAsync(tag, typed, "Operator");
                if (Refused(tagOutcome))
                    return;
                SetFeedback(Say("Input_Written"));
                return;
            }

            // A logic variable is written into memory through the runtime,
            // refused first when the value does not fit its output type.
            if (boundTo is VariableDefinition memory)
            {
                var runtime = Runtime;
                if (runtime is null)
                    return;
                // A null value skips the category check and is passed to the runtime as is.
                if (engineeringValue is not null && memory.CoerceToOutputType(engineeringValue) is null)
                {
                    SetFeedback(Say("Input_NotThatCategory", raw ?? string.Empty, CategoryWord(memory.OutputType)), isError: true);
                    return;
                }
                var wrote = await runtime.WriteMemoryAsync(memory, engineeringValue, "Operator");
                if (Refused(wrote))
                    return;
                SetFeedback(Say("Input_Written"));
                return;
            }

            // A process value's staged field is kept on the run console,
            // not written to the point.
            if (boundTo is ProcessStagedFieldTarget staged)
            {
                if (_console is null)
                    return;
                // Staging ignores the band and kind checks' raw form; a blank draft stages null.
                _console.SetStagedField(staged.UnitId, staged.FieldName, raw);
                SetFeedback(Say("Input_Staged"));
                return;
            }

            // An operator comment is dispatched through the run console,
            // stamped with the dispatching actor.
            if (boundTo is ProcessCommentTarget commented)
            {
                if (_console is null)
                    return;
                if (raw is null)
                {
                    SetFeedback(Say("Input_CommentEmpty"), isError: true);
                    return;
                }
                // The draft is cleared only after the comment is dispatched, so a failed dispatch
                // keeps the operator's text in the box.
                await _console.CommentAsync(commented.UnitId, raw, "Dashboard", DispatchActor);
                Text = string.Empty;
                SetFeedback(Say("Input_CommentAdded"));
                return;
            }
        }
        catch (Exception failure)
        {
            SetFeedback(FailureText(failure, _processText), isError: true);
        }
        finally
        {
            _writing = false;
        }
    }

    /// <summary>
    /// Writes a FLAG the press chose — TRUE or FALSE — for a point whose
    /// entry is a flag: a VARIABLE writes its memory, a TAG its point. The
    /// same authorisation as <see cref="WriteAsync"/>, against the resolved
    /// address's value.
    /// </summary>
    public async Task WriteFlagAsync(bool state)
    {
        var boundTo = _target;
        // Flag writes need the runtime even for targets the console would handle, and a staged
        // field or comment target falls through both branches below without feedback.
        if (_entry.Kind != InputEntryKind.Flag || !AuthorizeDispatch(boundTo) || Runtime is not { } runtime)
            return;

        _writing = true;
        try
        {
            if (boundTo is VariableDefinition memory)
            {
                var wrote = await runtime.WriteMemoryAsync(memory, state, "Operator");
                if (Refused(wrote))
                    return;
                SetFeedback(Say(state ? "Toggle_OnWritten" : "Toggle_OffWritten"));
                return;
            }

            if (boundTo is Tag tag)
            {
                var wrote = await runtime.WriteTagAsync(tag, state, "Operator");
                if (Refused(wrote))
                    return;
                SetFeedback(Say(state ? "Toggle_OnWritten" : "Toggle_OffWritten"));
                return;
            }
        }
        catch (Exception failure)
        {
            SetFeedback(FailureText(failure, _processText), isError: true);
        }
        finally
        {
            _writing = false;
        }
    }

    private bool Refused(LogicWriteOutcome outcome)
    {
        // AwaitingSemantics is treated as accepted: it shows no refusal, and the caller goes on to
        // report the write as done.
        if (outcome.Written || outcome.Status == LogicWriteStatus.AwaitingSemantics)
            return false;
        SetFeedback(PointCommand.RefusalText(outcome, Words), isError: true);
        return true;
    }

    public override void UpdateLive(ILogicAddressSpace addressSpace, DateTimeOffset now)
    {
        ExpireStaleFeedback(now);

        // The target is cleared before resolving, so an address that no longer resolves leaves
        // nothing to write to and CanWrite turns false.
        _target = null;
        var good = true;
        if (_parsedAddress is not null)
        {
            var handle = addressSpace.Resolve(_parsedAddress);
            if (handle is not null)
            {
                handle.Refresh();
                _target = handle.Target;
                // This holds the inverse of Good(), so it becomes true when the reading is not
                // good. It is then reported as bad only when the address names a binding.
                good = !handle.Good();
            }
        }

        // The entry is rebuilt on every tick because the resolved target, and with it the entry's
        // kind, can change between ticks.
        ApplyEntry();
        ReportBadReading(IsBound(_properties.Address) && good);
    }

    /// <summary>
    /// When the station's words arrive, the entry and its sentence are
    /// rebuilt at once instead of waiting for the next tick.
    /// </summary>
    protected override void WordsArrived() => ApplyEntry();

    private void ApplyEntry()
    {
        // The entry is rebuilt from the resolved point, the band's edges and
        // the decimals, so every write is taken against the current point.
        _entry = InputEntry.For(_target, _properties.Minimum, _properties.Maximum,
            _properties.Decimals);
        // The dependent properties are raised only when the kind actually changes, which keeps a
        // per-tick rebuild from flooding change notifications.
        if (SetField(ref _entryKind, _entry.Kind, nameof(Entry)))
        {
            OnPropertyChanged(nameof(WritesFlag));
            OnPropertyChanged(nameof(ReadsNumber));
            // The mode HINT is the keyboard the box asks for, and it must
            // follow the box when its kind changes.
            OnPropertyChanged(nameof(InputMode));
        }
        EntrySentence = string.IsNullOrWhiteSpace(_properties.Address)
            ? string.Empty
            : Say(SentenceKey(_entry.Kind), _entry.Accepts(Words, StationDecimal.Of(Localization)));
        // The notice is only a caution; a backwards band is still stored and written through to
        // the entry.
        EditNotice = _properties is { Minimum: { } lo, Maximum: { } hi } && lo > hi
            ? Say("Input_BackwardsBand")
            : string.Empty;
    }

    private static string SentenceKey(InputEntryKind kind) => kind switch
    {
        InputEntryKind.Text or InputEntryKind.Flag => "Input_TakesBandNotRead",
        InputEntryKind.WholeNumber => "Input_TakesDecimalsNotAccepted",
        _ => "Input_Takes",
    };

    private static bool TryReadEdge(string? text, out double? edge)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            edge = null;
            return true;
        }
        // Edges are parsed in invariant culture, so a comma decimal separator is refused whatever
        // the station culture. Infinity and NaN are refused as well.
        if (double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var value)
            && double.IsFinite(value))
        {
            edge = value;
            return true;
        }
        edge = null;
        return false;
    }

    private static string Write(double? edge) => edge is { } value
        ? value.ToString("0.###############", System.Globalization.CultureInfo.InvariantCulture)
        : string.Empty;

    protected override (DisplaySizeMode Mode, int FontSize) SizeDeclaration
    {
        get => (_properties.SizeMode, _properties.FontSizePoints);
        set
        {
            // This setter persists the change but raises no property change and does not rebuild
            // the entry, because size has no effect on how the value is taken.
            _properties = _properties with { SizeMode = value.Mode, FontSizePoints = value.FontSize };
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }
}
