using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// A membered control's runtime.
///
/// Its value is a tag's, and it shows which of its choices that tag stands on. Its target is that
/// tag, written with a <see cref="SelectorOption"/>'s value once the write is authorized.
/// </summary>
public sealed class SelectorComponentViewModel : CommandComponentViewModel
{
    /// <summary>What the control's own chrome adds to the widest choice's reserve.</summary>
    private const double KeySides = 1.72;

    private SelectorProperties _properties;
    private LogicAddress? _parsedAddress;
    private IReadOnlyList<SelectorOption> _options;
    private SelectorOption? _active;
    private object? _target;
    private bool _writing;
    private string _editNotice = string.Empty;

    internal SelectorComponentViewModel(
        DashboardComponent component, ComponentDescriptor descriptor, SelectorProperties properties)
        : base(component, descriptor)
    {
        _properties = properties;
        // The address is parsed once here and again only when it changes, not on every refresh.
        _parsedAddress = LogicAddress.TryParse(properties.Address);
        _options = SelectorOptions.Declared(properties.Options);
        Choices = new SelectorOptionRows(properties.Options, PersistOptions);
    }

    /// <summary>The authored choices, the designer's own rows. The designer reads this; the display and
    /// the plant read <see cref="Options"/>.</summary>
    public SelectorOptionRows Choices { get; }

    /// <summary>Every way a choice may be presented.</summary>
    public static IReadOnlyList<SelectorPresentation> Presentations { get; } =
        Enum.GetValues<SelectorPresentation>();

    /// <summary>Where the membered value is read from, in the words a tile's address is written in.</summary>
    public string Address
    {
        get => _properties.Address;
        set
        {
            if (_properties.Address == value) return;
            _properties = _properties with { Address = value };
            _parsedAddress = LogicAddress.TryParse(value);
            // The old handle is cleared with the address, so nothing is written to the old place
            // before the next refresh resolves the new one.
            _target = null;
            OnPropertyChanged();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>The way the control is drawn. The choices are named and the active one marked whatever
    /// the way, so this decides nothing of what there is to operate.</summary>
    public SelectorPresentation Presentation
    {
        get => _properties.Presentation;
        set
        {
            if (_properties.Presentation == value) return;
            _properties = _properties with { Presentation = value };
            OnPropertyChanged();
            OnPropertyChanged(nameof(OffersKeys));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>Whether the control is drawn as <see cref="SelectorPresentation.Keys"/>.</summary>
    public bool OffersKeys => _properties.Presentation == SelectorPresentation.Keys;

    /// <summary>
    /// Room for the widest choice's words, plus what the control's chrome takes beside them.
    /// </summary>
    public double TextReserve
    {
        get
        {
            var widest = string.Empty;
            double width = 0;
            foreach (var option in _options)
            {
                var name = SelectorOptions.Name(option);
                var advance = TextAdvance.Em(name);
                // Only a strictly wider advance replaces the current widest, so on a tie the first
                // choice offered wins.
                if (advance <= width) continue;
                width = advance;
                widest = name;
            }

            return DisplayReserve.ForText(widest) + KeySides;
        }
    }

    /// <summary>The declared choices, in the order they are offered. Read-only here: the designer edits
    /// them through <see cref="Choices"/>.</summary>
    public IReadOnlyList<SelectorOption> Options
    {
        get => _options;
    }

    /// <summary>The choice the value is on — the option whose value the tag holds, by
    /// <see cref="SelectorOptions.Match"/> — or nothing when it holds none of them.</summary>
    public SelectorOption? Active
    {
        get => _active;
        private set
        {
            if (SetField(ref _active, value))
                OnPropertyChanged(nameof(ActiveValue));
        }
    }

    /// <summary>The value the active option stands for, or nothing when none is on.</summary>
    public double? ActiveValue => _active?.Value;

    /// <summary>Whether <paramref name="option"/> is the one the value is on right now — by the value,
    /// never the place it is offered in, since the designer may order and rewrite the options without
    /// changing what is on.</summary>
    public bool IsActive(SelectorOption? option) =>
        option is not null && _active is not null && option.Value.Equals(_active.Value);

    /// <summary>
    /// Whether the control may write right now. The value is still shown when it cannot.
    ///
    /// Writability is read from the tag already resolved, so asking here costs no second resolution.
    /// </summary>
    public bool CanSelect() => !_writing && CanOperate && Runtime is not null && ToggleComponentViewModel.IsWritable(_target);

    /// <summary>The handle the control writes — what <see cref="CommandAuthorizationService"/>
    /// classifies.</summary>
    protected override object? CurrentAuthorizationTarget => _target;

    /// <summary>
    /// Order a value: the choice's own value, written to the membered place once the write is
    /// authorized, and the outcome reported as feedback.
    /// </summary>
    public async Task SelectAsync(SelectorOption? option)
    {
        // The target is captured before any await, so a refresh that replaces the handle mid-write
        // cannot redirect this write.
        var target = _target;
        // Non-finite option values, such as an unfilled row, are never written.
        if (option is null || !double.IsFinite(option.Value) || !AuthorizeDispatch(target)) return;
        if (Runtime is not { } runtime) return;

        // While the write is in flight CanSelect is false, which keeps a second choice from being
        // sent alongside it.
        _writing = true;
        try
        {
            var discrete = await PointCommand.WriteAsync(
                runtime, target, option.Value, Words, Vocabulary, StationDecimal.Of(Localization));
            // A non-null result from the write is shown as an error; null means success and
            // reports the chosen option's name.
            SetFeedback(discrete ?? Say("Command_ValueWritten", SelectorOptions.Name(option)), discrete is not null);
        }
        catch (Exception failure)
        {
            SetFeedback(FailureText(failure), true);
        }
        finally
        {
            // The flag is cleared however the write ends, so a failure never locks the control.
            _writing = false;
        }
    }

    /// <summary>Order the option a number stands for, by the shared <see cref="SelectorOptions.Match"/>.
    /// A number with no option standing for it writes nothing.</summary>
    public Task SelectValueAsync(double? value) => SelectAsync(SelectorOptions.Match(value, Options));

    /// <summary>
    /// Resolve the membered value and reflect it: the option the number it holds stands for, shown as
    /// current. Run once per refresh, whether or not there is anything to order, so the operator still
    /// sees where the place stands.
    /// </summary>
    public override void UpdateLive(ILogicAddressSpace addressSpace, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(addressSpace);
        ExpireStaleFeedback(now);

        // The target is reset every refresh, so an address that no longer resolves leaves nothing
        // to write to.
        _target = null;
        object? value = null;
        var good = false;

        if (_parsedAddress is not null)
        {
            var handle = addressSpace.Resolve(_parsedAddress);
            if (handle is not null)
            {
                handle.Refresh();
                _target = handle.Target;
                good = handle.Good();
                // A bad reading yields no value, and so no active option.
                value = good ? handle.ReadValue() : null;
            }
        }

        // A bad reading is reported only when an address has been written; an unbound control is
        // not in fault.
        ReportBadReading(IsBound(_properties.Address) && !good);
        Active = SelectorOptions.Match(good ? ValueConversion.ToReal(value) : null, Options);
    }

    /// <summary>
    /// Why the choices last had to be made sense of, in words; empty when nothing was dropped.
    /// </summary>
    public string EditNotice
    {
        get => _editNotice;
        private set
        {
            if (SetField(ref _editNotice, value))
                OnPropertyChanged(nameof(HasEditNotice));
        }
    }

    /// <summary>Whether the designer has had to change the choices to make sense of them.</summary>
    public bool HasEditNotice
    {
        get => _editNotice.Length > 0;
    }

    /// <summary>
    /// The designer has just made sense of the choices, and how many it dropped rode in
    /// <paramref name="dropped"/>, so it is said.
    /// </summary>
    private void Reviewed(int dropped)
    {
        EditNotice = dropped <= 0
            ? string.Empty
            : dropped == 1
                ? Say("Selector_OneDuplicate")
                : Say("Selector_ManyDuplicates", dropped);
    }

    /// <summary>
    /// The designer's rows, taken back: written through to the declaration. The current value's option
    /// is re-matched from the rows as written — a value the author dropped would otherwise linger as
    /// current until the next refresh.
    /// </summary>
    private void PersistOptions(IReadOnlyList<SelectorOption> options)
    {
        _properties = _properties with { Options = options };
        _options = SelectorOptions.Declared(options);
        // The current option is re-matched against the new list straight away, so a removed value
        // stops showing as active before the next refresh.
        Active = SelectorOptions.Match(Active?.Value, _options);

        // What sense cost is what leaves: the authored choices minus their values, counted only rows
        // carrying a number — a blank row the designer added is not a choice, so it is not one lost.
        var offered = 0;
        foreach (var row in Choices.Rows)
        {
            // Rows without a finite value are left out of the count, so an added blank row is not
            // reported as a dropped duplicate.
            if (double.IsFinite(row.ToOption().Value)) offered++;
        }

        // The difference is the number of finite rows that Declared merged away. Five finite rows
        // declared as four reports one duplicate.
        Reviewed(offered - _options.Count);
        OnPropertyChanged(nameof(Choices));
        OnPropertyChanged(nameof(Options));
        OnPropertyChanged(nameof(TextReserve));
        PersistProperties(ComponentCatalog.Serialize(_properties));
    }

    protected override (DisplaySizeMode Mode, int FontSize) SizeDeclaration
    {
        // The size declaration travels with the other properties and is persisted whenever it is
        // set.
        get => (_properties.SizeMode, _properties.FontSizePoints);
        set
        {
            _properties = _properties with { SizeMode = value.Mode, FontSizePoints = value.FontSize };
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

}

/// <summary>
/// One choice a membered control offers: the words the operator reads and the value it stands for.
/// </summary>
public sealed record SelectorOption
{
    /// <summary>The words that name the choice.</summary>
    public string Text { get; init; } = string.Empty;

    /// <summary>The value the choice stands for.</summary>
    public required double Value { get; init; }
}

/// <summary>
/// A selector's choices, held and edited by the designer: a list the author adds rows to, removes
/// them from, and moves up and down. Every edit is persisted through
/// <see cref="SelectorOptions.Declared"/>.
/// </summary>
public sealed class SelectorOptionRows
{
    private readonly Action<IReadOnlyList<SelectorOption>> _persist;

    internal SelectorOptionRows(
        IReadOnlyList<SelectorOption> options,
        Action<IReadOnlyList<SelectorOption>> persist)
    {
        ArgumentNullException.ThrowIfNull(persist);
        _persist = persist;

        // The declared choices, for the author to read and change.
        foreach (var option in SelectorOptions.Declared(options))
            Rows.Add(Row(option));
    }

    public ObservableCollection<SelectorOptionRowViewModel> Rows { get; } = [];

    public bool Any => Rows.Count > 0;

    /// <summary>Add a choice after the ones there are: an empty row the author fills in.</summary>
    public void Add()
    {
        // A new row starts with NaN, which does not count as a choice until the author writes a
        // number into it.
        Rows.Add(Row(new SelectorOption { Value = double.NaN }));
        Persist();
    }

    /// <summary>Remove a choice. What is kept is what remains.</summary>
    public void Remove(SelectorOptionRowViewModel? row)
    {
        // A row that is not in the list is ignored and nothing is persisted.
        if (row is null || !Rows.Remove(row)) return;
        Persist();
    }

    /// <summary>Move a choice up the list.</summary>
    public void MoveUp(SelectorOptionRowViewModel? row) => Swap(row, -1);

    /// <summary>Move a choice down the list.</summary>
    public void MoveDown(SelectorOptionRowViewModel? row) => Swap(row, 1);

    /// <summary>Whether a choice has anything above it.</summary>
    public bool CanMoveUp(SelectorOptionRowViewModel? row) => row is not null && Rows.IndexOf(row) > 0;

    /// <summary>Whether a choice has anything below it.</summary>
    public bool CanMoveDown(SelectorOptionRowViewModel? row)
    {
        var index = row is null ? -1 : Rows.IndexOf(row);
        return index >= 0 && index < Rows.Count - 1;
    }

    /// <summary>The rows as the choices the author has written, declared through
    /// <see cref="SelectorOptions.Declared"/>.</summary>
    public IReadOnlyList<SelectorOption> ToOptions()
    {
        var options = new List<SelectorOption>();
        // Every row is passed through, blanks included; Declared decides what survives.
        options.AddRange(Rows.Select(row => row.ToOption()));
        return SelectorOptions.Declared(options.AsReadOnly());
    }

    private SelectorOptionRowViewModel Row(SelectorOption option) => new(option, Persist);

    private void Swap(SelectorOptionRowViewModel? row, int offset)
    {
        if (row is null) return;
        var index = Rows.IndexOf(row);
        var neighbour = index + offset;
        // A row not in the list, or a move past either end, does nothing and persists nothing.
        if (index < 0 || neighbour < 0 || neighbour >= Rows.Count) return;
        Rows.Move(index, neighbour);
        Persist();
    }

    private void Persist() => _persist(ToOptions());
}
