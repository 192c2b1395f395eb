using System.Collections.ObjectModel;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// The Settings dialog's editable state rows: one row per switching-variable value, every edit
/// persisted through the hand-maintained component so a reopened dialog shows what was typed.
/// A blank value is a state not yet declared.
/// </summary>
public sealed class LedStateRows
{
    private readonly Action<IReadOnlyList<LedState>> _persist;

    public ObservableCollection<LedStateRowViewModel> Rows { get; } = [];

    internal LedStateRows(
        IReadOnlyList<LedState> states,
        Action<IReadOnlyList<LedState>> persist)
    {
        // Required, because every add, remove and edit ends by calling it.
        _persist = persist ?? throw new ArgumentNullException(nameof(persist));

        // Only declared states get rows, in ascending order. States whose value is not a number
        // are dropped here.
        foreach (var state in LedStates.Ordered(states))
        {
            Rows.Add(Row(state));
        }
    }

    public bool Any => Rows.Count > 0;

    public void Add()
    {
        // A blank row sorts last and is left out of the persisted list until a finite value is
        // typed into it.
        Rows.Add(Row(new LedState { Value = double.NaN }));
        Persist();
    }

    /// <summary>
    /// Declaring switch values: a component with no rows takes the given sides, and one
    /// blank row waits for a further declaration. The sides are persisted at once.
    /// </summary>
    public void Declare(IReadOnlyList<LedState>? sides)
    {
        // Only an empty component takes the sides, so existing rows are never replaced. A null
        // list adds nothing, not even the blank row.
        if (Any || sides is null)
        {
            return;
        }

        foreach (var side in sides)
        {
            Rows.Add(Row(side));
        }

        // Appends the trailing blank row and persists the sides together with it, reordering
        // first.
        Add();
    }

    public void Remove(LedStateRowViewModel row)
    {
        // A null row, or one not in the list, is ignored without persisting.
        if (row is null || !Rows.Remove(row))
        {
            return;
        }

        Persist();
    }

    private LedStateRowViewModel Row(LedState state) => new(state, Persist);

    private void Persist()
    {
        // Reordering before persisting keeps the visible rows in the same ascending order as the
        // saved list.
        Reorder();
        _persist(ToStates());
    }

    /// <summary>
    /// Keeps the rows ascending by their exact value whatever order they arrive or are typed in,
    /// blank rows last in the order they were added; an edit landing on a neighbor swaps them.
    /// </summary>
    private void Reorder()
    {
        // OrderBy is stable, so blank rows keep their insertion order and rows with equal values
        // keep their current relative order.
        var ordered = Rows.OrderBy(Place).ToList();
        for (var i = 0; i < ordered.Count; i++)
        {
            // Moving rows instead of clearing and re-adding them keeps the same row objects in the
            // collection.
            int from = Rows.IndexOf(ordered[i]);
            if (from != i)
            {
                Rows.Move(from, i);
            }
        }
    }

    private static double Place(LedStateRowViewModel row)
    {
        double value = row.ToState().Value;
        // Blank or unparsable values sort as positive infinity, after every finite value. For
        // example, rows typed as 5, blank, 2 end up as 2, 5, blank.
        return double.IsFinite(value) ? value : double.PositiveInfinity;
    }

    public IReadOnlyList<LedState> ToStates()
    {
        List<LedState> states = [];
        states.AddRange(Rows.Select(row => row.ToState()));
        // Rows without a finite value are dropped from the result here.
        return LedStates.Ordered(states);
    }
}

/// <summary>One state row, its edits reported to the hand-maintained component.</summary>
public sealed class LedStateRowViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private readonly Action _edited;
    private string _valueText;
    private string _text;
    private string _color;
    private string _icon;

    internal LedStateRowViewModel(LedState state, Action edited)
    {
        ArgumentNullException.ThrowIfNull(state);
        _edited = edited;

        // Uses the invariant culture so that "0.5" round-trips through ToState's invariant parse
        // in any locale.
        _valueText = double.IsFinite(state.Value)
            ? state.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
        _text = state.Text;
        _color = state.Color;
        _icon = state.Icon;
    }

    public string ValueText
    {
        get => _valueText;
        set => SetEdited(ref _valueText, value ?? string.Empty);
    }

    public string Text
    {
        get => _text;
        set => SetEdited(ref _text, value ?? string.Empty);
    }

    public string Color
    {
        get => _color;
        set => SetEdited(ref _color, value ?? string.Empty);
    }

    public string Icon
    {
        get => _icon;
        set => SetEdited(ref _icon, value ?? string.Empty);
    }

    /// <summary>Glyph of the Icon file name for the row preview; hollow square when unknown.</summary>
    public string Glyph => FluentIconCatalog.FindGlyph(_icon);

    /// <summary>Blank or unparsable value text is not yet declared (not-a-number).</summary>
    public LedState ToState() => new()
    {
        Value = double.TryParse(ValueText, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double value)
            && double.IsFinite(value) ? value : double.NaN,
        Text = Text.Trim(),
        Color = Color,
        Icon = Icon.Trim(),
    };

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void SetEdited<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Assigning an unchanged value raises no notification and does not persist.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name ?? string.Empty));
        // Notifies first, then reports the edit, which reorders and persists the whole list.
        _edited();
    }
}
