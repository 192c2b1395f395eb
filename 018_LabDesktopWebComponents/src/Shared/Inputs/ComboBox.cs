using Lab.Desktop.Application.Shell;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Lab.Desktop.Web.Components.Shared.Surfaces;

namespace Lab.Desktop.Web.Components.Shared.Inputs;

/// <summary>
/// One choice from a list of items.
/// </summary>
/// <remarks>
/// Editable, it takes typed text and narrows the rows to those that match it. Its value and each
/// row's label come from separate selectors, so a row can be labelled with one thing and valued
/// by another. The suggestions render through <see cref="PopupContent"/>, raised while the list
/// is open.
/// </remarks>
public class ComboBox<TItem, TValue> : ComponentBase, IAsyncDisposable
{
    [Parameter, EditorRequired] public IReadOnlyList<TItem> Items { get; set; } = Array.Empty<TItem>();
    [Parameter, EditorRequired] public Func<TItem, TValue> ValueSelector { get; set; } = null!;
    [Parameter, EditorRequired] public Func<TItem, string> DisplaySelector { get; set; } = _ => string.Empty;
    [Parameter] public TValue? Value { get; set; }
    [Parameter] public EventCallback<TValue> ValueChanged { get; set; }
    [Parameter] public bool Disabled { get; set; }
    /// <summary>The caption the field labels itself with.</summary>
    [Parameter] public string? AriaLabel { get; set; }

    /// <summary>
    /// The label a settings row cascades, so a combobox that names nothing else still has a
    /// caption. An explicit <see cref="AriaLabel"/> wins.
    /// </summary>
    [CascadingParameter(Name = "SettingRowLabel")] private string? RowLabel { get; set; }

    /// <summary>
    /// A blank or whitespace-only AriaLabel falls back to the cascaded row label.
    /// </summary>
    private string? AccessibleName => string.IsNullOrWhiteSpace(AriaLabel) ? RowLabel : AriaLabel;
    [Parameter] public string? Id { get; set; }
    /// <summary>The field's tooltip.</summary>
    [Parameter] public string? Title { get; set; }
    /// <summary>Rows that stay visible but cannot be chosen.</summary>
    [Parameter] public Func<TItem, bool>? OptionDisabled { get; set; }
    /// <summary>The tooltip a row carries in the list.</summary>
    [Parameter] public Func<TItem, string?>? OptionTooltip { get; set; }

    /// <summary>The glyph a row shows before its label.</summary>
    [Parameter] public Func<TItem, string?>? OptionGlyph { get; set; }

    /// <summary>
    /// What a row shows before its label — a swatch, say, for a choice that is a colour. The
    /// closed field shows it for the chosen row too.
    /// </summary>
    [Parameter] public RenderFragment<TItem>? OptionMark { get; set; }

    /// <summary>
    /// The colour each row is drawn in, as a CSS value; null for the rows that keep the list's
    /// own. The closed field takes the chosen row's.
    /// </summary>
    [Parameter] public Func<TItem, string?>? OptionColorVar { get; set; }

    /// <summary>
    /// How the chosen value is shown inside the closed field, given its <c>DisplaySelector</c>
    /// text — for a value better shown as something other than its label, such as a glyph.
    /// </summary>
    [Parameter] public RenderFragment<string>? ValueContent { get; set; }
    [Parameter] public string? Class { get; set; }

    /// <summary>
    /// Lets the field take typed text and narrows the rows to it. The value is that text, so an
    /// <see cref="Editable"/> combo box needs a string value.
    /// </summary>
    [Parameter] public bool Editable { get; set; }
    /// <summary>Shown while there is nothing typed.</summary>
    [Parameter] public string? Placeholder { get; set; }
    /// <summary>
    /// Commits typed text when the box's change event fires rather than on every keystroke.
    /// </summary>
    [Parameter] public bool CommitOnBlur { get; set; }

    /// <summary>
    /// How many rows are rendered at once; the rest are counted below the list. Zero, the
    /// default, shows them all.
    /// </summary>
    [Parameter] public int MaxOptions { get; set; }

    /// <summary>
    /// A fresh id per instance keeps the listbox and option ids unique when several combo boxes
    /// share a page.
    /// </summary>
    private readonly string _listId = "cb-" + Guid.NewGuid().ToString("N");

    [Inject] private IStringLocalizer<SharedStrings> L { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>Isolated, so a missing <i>combo-boxes.js</i> cannot strand the list open.</summary>
    private readonly InteropGuard _interop = new(Lab.Desktop.Domain.Components.Communication.Primitives.LogSource.Web, "Web combo box");

    private ElementReference _trigger;
    private DotNetObjectReference<ComboBox<TItem, TValue>>? _self;
    private bool _open;
    private bool _needsPosition;
    private int _activeIndex = -1;
    /// <summary>The row last brought into view, so a key that did not move changes nothing.</summary>
    private int _scrolledActive = -1;

    private string _typeBuffer = string.Empty;
    private bool _watching;

    /// <summary>When the last key was struck — a pause disbands the word typed so far.</summary>
    private long _typeAt;

    private const string ChevronMarkup =
        "<svg class=\"ui-combobox-chevron\" viewBox=\"0 0 16 16\" width=\"12\" height=\"12\" aria-hidden=\"true\" focusable=\"false\">" +
        "<path d=\"M4 6l4 4 4-4\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>";

    private string SuggestionsLabel => L["Combo_Suggestions"].Value;

    /// <summary>
    /// The live option's id, for <c>aria-activedescendant</c>. A closed editable field has none;
    /// a closed select points at its chosen row.
    /// </summary>
    private string? ActiveDescendant()
    {
        // Open, the highlighted row. Closed, an editable box has none, while a select points at
        // its chosen row when that row is visible.
        int row = _open ? _activeIndex : (Editable ? -1 : SelectedRow());
        return row < 0 ? null : OptionId(row);
    }
    private string OptionId(int index) => $"{_listId}-opt-{index}";

    /// <summary>
    /// What is typed into an editable <see cref="ComboBox{TItem,TValue}"/> — separate from
    /// <see cref="Value"/>, which still carries the last committed choice.
    /// </summary>
    private string _text = string.Empty;

    /// <summary>
    /// The text the value last arrived with, so only a value that differs from it replaces what
    /// is typed.
    /// </summary>
    private string _externalText = string.Empty;

    /// <summary>The text rendered into the box's <c>value</c> attribute.</summary>
    private string _shownText = string.Empty;
    private bool _giveText;

    /// <summary>
    /// Whether the rows are narrowed to what is typed — set by typing, cleared when the list is
    /// reopened or closed.
    /// </summary>
    private bool _filtering;

    /// <summary>
    /// The rows the list shows, as indices into <see cref="Items"/>. Unfiltered the list is the
    /// identity; an editable combo box narrows it as <see cref="_text"/> changes.
    /// </summary>
    private IReadOnlyList<int> _visible = Array.Empty<int>();
    private int[] _identity = Array.Empty<int>();

    /// <summary>How many matches the <see cref="MaxOptions"/> cap left out of the list.</summary>
    private int _hiddenMatches;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Editable)
        {
            builder.OpenElement(0, "div");
            // A null Class leaves only a trailing space in the class list.
            builder.AddAttribute(1, "class", "ui-combobox-editable " + Class);
            builder.AddAttribute(2, "onfocusout", EventCallback.Factory.Create<FocusEventArgs>(this, OnFocusOut));

            builder.OpenElement(3, "input");
            builder.AddAttribute(4, "type", "text");
            builder.AddAttribute(5, "id", Id);
            builder.AddAttribute(6, "class", "ui-input ui-combobox-input");
            builder.AddAttribute(7, "value", _shownText);
            builder.AddAttribute(8, "disabled", Disabled);
            builder.AddAttribute(9, "placeholder", Placeholder);
            builder.AddAttribute(10, "title", Title);
            builder.AddAttribute(11, "autocomplete", "off");
            builder.AddAttribute(12, "spellcheck", "false");
            builder.AddAttribute(13, "role", "combobox");
            builder.AddAttribute(14, "aria-haspopup", "listbox");
            builder.AddAttribute(15, "aria-autocomplete", "list");
            builder.AddAttribute(16, "aria-expanded", _open ? "true" : "false");
            builder.AddAttribute(17, "aria-controls", _listId);
            builder.AddAttribute(18, "aria-label", AccessibleName);
            builder.AddAttribute(19, "aria-activedescendant", ActiveDescendant());
            builder.AddAttribute(20, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnTextInput));
            builder.AddAttribute(21, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnTextCommit));
            builder.AddAttribute(22, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnTextKey));
            // Keys stop bubbling only while the list is open, so surrounding keyboard handling
            // still sees them while it is closed.
            builder.AddEventStopPropagationAttribute(23, "onkeydown", _open);
            builder.AddElementReferenceCapture(24, element => _trigger = element);
            builder.CloseElement();

            if (Items.Count > 0)
            {
                builder.OpenElement(25, "button");
                builder.AddAttribute(26, "type", "button");
                builder.AddAttribute(27, "class", "ui-combobox-open");
                // The button is kept out of the tab order and hidden from assistive tech; the
                // input itself carries the combobox role.
                builder.AddAttribute(28, "tabindex", "-1");
                builder.AddAttribute(29, "disabled", Disabled);
                builder.AddAttribute(30, "aria-hidden", "true");
                builder.AddAttribute(31, "title", SuggestionsLabel);
                builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
                // Cancelling mousedown keeps focus in the text box, so focusout does not close the
                // list before the click toggles it.
                builder.AddEventPreventDefaultAttribute(33, "onmousedown", true);
                builder.AddMarkupContent(34, ChevronMarkup);
                builder.CloseElement();
            }

            builder.CloseElement();
        }
        else
        {
            string label = SelectedLabel;

            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "type", "button");
            builder.AddAttribute(37, "id", Id);
            builder.AddAttribute(38, "class", "ui-select ui-combobox " + Class);
            builder.AddAttribute(39, "style", SelectedColorStyle());
            builder.AddAttribute(40, "disabled", Disabled);
            builder.AddAttribute(41, "role", "combobox");
            builder.AddAttribute(42, "aria-haspopup", "listbox");
            builder.AddAttribute(43, "aria-expanded", _open ? "true" : "false");
            builder.AddAttribute(44, "aria-controls", _listId);
            builder.AddAttribute(45, "aria-label", AccessibleName);
            builder.AddAttribute(46, "aria-activedescendant", ActiveDescendant());
            builder.AddAttribute(47, "title", Title);
            builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
            builder.AddAttribute(49, "onfocusout", EventCallback.Factory.Create<FocusEventArgs>(this, OnFocusOut));
            builder.AddElementReferenceCapture(50, element => _trigger = element);

            // MarkedRow is -1 whenever OptionMark is null, so the mark is only invoked when it is
            // set.
            int marked = MarkedRow;
            if (marked >= 0)
                builder.AddContent(51, OptionMark!(Items[marked]));

            if (ValueContent == null)
            {
                builder.OpenElement(52, "span");
                builder.AddAttribute(53, "title", ValueTooltip(label));
                builder.AddAttribute(54, "class", "ui-combobox-value");
                builder.AddContent(55, label);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(56, "span");
                builder.AddAttribute(57, "title", ValueTooltip(label));
                builder.AddAttribute(58, "class", "ui-combobox-value");
                builder.AddContent(59, ValueContent(label));
                builder.CloseElement();
            }

            builder.AddMarkupContent(60, ChevronMarkup);
            builder.CloseElement();
        }

        builder.OpenComponent<PopupContent>(61);
        builder.AddComponentParameter(62, "Token", _listId);
        builder.AddComponentParameter(63, "Raised", _open);
        builder.AddAttribute(64, "ChildContent", (RenderFragment)BuildList);
        builder.CloseComponent();
    }

    /// <summary>The suggestions, with a scrim behind a select's list that closes it when clicked.</summary>
    private void BuildList(RenderTreeBuilder builder)
    {
        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "ui-combobox-layer " + (_open ? "open" : null));

        if (!Editable)
        {
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "ui-combobox-scrim");
            builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddEventPreventDefaultAttribute(70, "onclick", true);
            builder.AddEventStopPropagationAttribute(71, "onclick", true);
            // The scrim cancels mousedown as well, so closing by clicking outside does not move
            // focus off the field.
            builder.AddEventPreventDefaultAttribute(72, "onmousedown", true);
            builder.CloseElement();
        }

        builder.OpenElement(73, "ul");
        builder.AddAttribute(74, "class", "ui-combobox-pop");
        builder.AddAttribute(75, "id", _listId);
        builder.AddAttribute(76, "role", "listbox");
        builder.AddAttribute(77, "aria-label", AccessibleName);
        // While the list is open it is rendered hidden; the placing script runs only after this
        // render, in OnAfterRenderAsync, so the rows are never drawn before they are positioned
        // under the field.
        builder.AddAttribute(78, "style", _open ? "visibility:hidden" : null);
        // Cancelling mousedown keeps focus on the field, so clicking a row does not first close
        // the list through focusout.
        builder.AddEventPreventDefaultAttribute(79, "onmousedown", true);

        for (int i = 0; i < _visible.Count; i++)
        {
            // A per-iteration copy, so each click handler keeps its own row. Rows are positions in
            // _visible, not indices into Items.
            int row = i;
            TItem item = Items[_visible[row]];
            bool active = row == _activeIndex;
            // Uses the default equality for TValue. A null Value matches a row whose value is also
            // null.
            bool selected = EqualityComparer<TValue>.Default.Equals(ValueSelector(item), Value);
            bool disabled = OptionDisabled?.Invoke(item) ?? false;
            string? color = OptionColorVar?.Invoke(item);
            string? glyph = OptionGlyph?.Invoke(item);

            string css = "ui-combobox-option"
                + (selected ? " selected" : string.Empty)
                + (active ? " active" : string.Empty)
                + (disabled ? " disabled" : string.Empty);

            builder.OpenElement(80, "li");
            builder.AddAttribute(81, "class", css);
            builder.AddAttribute(82, "id", OptionId(row));
            builder.AddAttribute(83, "role", "option");
            builder.AddAttribute(84, "aria-selected", selected ? "true" : "false");
            builder.AddAttribute(85, "aria-disabled", disabled ? "true" : null);
            builder.AddAttribute(86, "data-active", active ? "true" : null);
            builder.AddAttribute(87, "style", string.IsNullOrEmpty(color) ? null : "color:" + color);
            builder.AddAttribute(88, "title", OptionTooltip?.Invoke(item));
            // The handler passes the row as shown; OnOptionClick checks it against _visible again,
            // since the list may have narrowed before the click lands.
            builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOptionClick(row)));
            builder.AddMarkupContent(90, "<span class=\"ui-combobox-tick\" aria-hidden=\"true\"></span>");

            if (OptionMark != null)
                builder.AddContent(91, OptionMark(item));

            if (!string.IsNullOrEmpty(glyph))
            {
                builder.OpenElement(92, "span");
                builder.AddAttribute(93, "class", "ui-glyph ui-combobox-option-glyph");
                builder.AddAttribute(94, "aria-hidden", "true");
                builder.AddContent(95, glyph);
                builder.CloseElement();
            }

            builder.OpenElement(96, "span");
            builder.AddAttribute(97, "class", "ui-combobox-option-label");
            builder.AddContent(98, DisplaySelector(item));
            builder.CloseElement();

            builder.CloseElement();
        }

        if (_hiddenMatches > 0)
        {
            builder.OpenElement(99, "li");
            builder.AddAttribute(100, "class", "ui-combobox-more");
            builder.AddAttribute(101, "role", "presentation");
            builder.AddContent(102, L["Combo_MoreMatches", _hiddenMatches].Value);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>The index of the chosen item in <see cref="Items"/>, or -1 where nothing is chosen.</summary>
    private int SelectedIndex()
    {
        // With duplicate values, the first matching item is the one treated as chosen.
        for (int i = 0; i < Items.Count; i++)
            if (EqualityComparer<TValue>.Default.Equals(ValueSelector(Items[i]), Value))
                return i;
        return -1;
    }

    /// <summary>The chosen row as the suggestions show it, or -1 when it is filtered out.</summary>
    private int SelectedRow()
    {
        // Returns a position in _visible, which is what OptionId and _activeIndex count in.
        for (int row = 0; row < _visible.Count; row++)
            if (EqualityComparer<TValue>.Default.Equals(ValueSelector(Items[_visible[row]]), Value))
                return row;
        return -1;
    }

    private int MarkedRow => OptionMark != null ? SelectedIndex() : -1;

    /// <summary>The text of the chosen row — what the closed field shows.</summary>
    private string SelectedLabel
    {
        get
        {
            int index = SelectedIndex();
            return index < 0 ? string.Empty : DisplaySelector(Items[index]);
        }
    }

    /// <summary>
    /// The chosen label as the value's tooltip, for a label cut short by a narrow field. None
    /// where the field has a <see cref="Title"/> of its own, or nothing to show.
    /// </summary>
    private string? ValueTooltip(string shown) =>
        string.IsNullOrWhiteSpace(Title) && !string.IsNullOrWhiteSpace(shown) ? shown : null;

    /// <summary>The chosen row's own colour, for the closed field to draw its label in.</summary>
    private string? SelectedColorStyle()
    {
        if (OptionColorVar == null)
            return null;

        int index = SelectedIndex();
        if (index < 0)
            return null;

        string? color = OptionColorVar(Items[index]);
        return string.IsNullOrEmpty(color) ? null : "color:" + color;
    }

    /// <summary>Which rows cannot be activated, for the keyboard to read.</summary>
    private IReadOnlyList<bool> DisabledFlags()
    {
        var flags = new bool[_visible.Count];
        if (OptionDisabled != null)
            for (int row = 0; row < _visible.Count; row++)
                flags[row] = OptionDisabled(Items[_visible[row]]);
        return flags;
    }

    /// <summary>The <i>visible</i> rows' labels, for typed-ahead to search — indices here are rows.</summary>
    private IReadOnlyList<string> Labels()
    {
        var labels = new string[_visible.Count];
        for (int row = 0; row < _visible.Count; row++)
            labels[row] = DisplaySelector(Items[_visible[row]]);
        return labels;
    }

    private IReadOnlyList<string> AllLabels()
    {
        var labels = new string[Items.Count];
        for (int i = 0; i < Items.Count; i++)
            labels[i] = DisplaySelector(Items[i]);
        return labels;
    }

    /// <summary>Brings <see cref="_visible"/> into line with what is typed.</summary>
    private void RefreshVisible()
    {
        // Filtering needs an editable box, a typed change since the list was opened, and non-empty
        // text. Anything else shows every row.
        var matches = Editable && _filtering && _text.Length > 0
            ? ComboBoxNavigation.Filter(_text, AllLabels())
            : Identity();

        // Zero or a negative cap shows every match. For example, 120 matches with MaxOptions 50
        // shows 50 rows and counts 70 below the list.
        if (MaxOptions > 0 && matches.Count > MaxOptions)
        {
            _hiddenMatches = matches.Count - MaxOptions;
            _visible = new List<int>(matches.Take(MaxOptions));
        }
        else
        {
            _hiddenMatches = 0;
            _visible = matches;
        }

        // Keeps the highlight inside the narrowed list; an empty list leaves it at -1.
        if (_activeIndex >= _visible.Count)
            _activeIndex = _visible.Count - 1;
    }

    private IReadOnlyList<int> Identity()
    {
        // The identity array is rebuilt only when the item count changes and is otherwise reused
        // between refreshes.
        if (_identity.Length != Items.Count)
        {
            _identity = new int[Items.Count];
            for (int i = 0; i < _identity.Length; i++)
                _identity[i] = i;
        }
        return _identity;
    }

    private static string TextOf(TValue? value) => value as string ?? string.Empty;

    private static readonly bool ValueIsText = typeof(TValue) == typeof(string);

    /// <summary>
    /// Puts <see cref="_text"/> into the box. Rendering the same <c>value</c> attribute again
    /// changes nothing in the page, so where the box was last rendered with this text it is set
    /// through script after the render instead.
    /// </summary>
    private void GiveText()
    {
        // The same value attribute rendered twice leaves the page untouched, so the text is pushed
        // by script after the render. OnAfterRenderAsync reads and clears the flag.
        if (string.Equals(_shownText, _text, StringComparison.Ordinal))
        {
            _giveText = true;
            return;
        }

        _shownText = _text;
    }

    protected override void OnParametersSet()
    {
        if (Editable)
        {
            // Editable commits typed text as the value, which only a string TValue can hold.
            if (!ValueIsText)
                throw new InvalidOperationException("ComboBox.Editable commits arbitrary text, so TValue must be string.");

            //A value that differs from the one last seen replaces what is typed.
            string external = TextOf(Value);
            // Ordinal comparison. Only a value that differs from the last one seen replaces the
            // typed text, so typing is not reset on every parent render.
            if (!string.Equals(_externalText, external, StringComparison.Ordinal))
            {
                _externalText = external;
                _text = external;
                GiveText();
            }
        }
        RefreshVisible();
    }

    // -- the list -----------------------------------------------------------

    private void Open()
    {
        if (_open || Disabled)
            return;

        //Reopening shows every row, not the last filter.
        if (Editable)
        {
            // Reopening clears the filter before counting rows, so a filter that matched nothing
            // does not keep the list shut.
            _filtering = false;
            RefreshVisible();
        }

        // With no rows the list stays closed, and _open is not set.
        if (_visible.Count == 0)
            return;

        int chosen = SelectedRow();
        // With no chosen row visible, an editable box highlights nothing, so Enter commits the
        // typed text. A select highlights its first enabled row.
        _activeIndex = chosen >= 0 ? chosen : (Editable ? -1 : ComboBoxNavigation.First(DisabledFlags()));
        _typeBuffer = string.Empty;
        _open = true;

        //Placed under its field after the next render.
        _needsPosition = true;
    }

    private void Close()
    {
        if (!_open)
            return;
        _open = false;
        _needsPosition = false;
        if (Editable)
        {
            _filtering = false;
            _activeIndex = -1;
            RefreshVisible();
        }
    }

    private void Toggle()
    {
        if (_open)
        {
            Close();
            return;
        }
        Open();
    }

    private async Task OnOptionClick(int row)
    {
        if (Disabled || row < 0 || row >= _visible.Count)
            return;
        if (OptionDisabled?.Invoke(Items[_visible[row]]) ?? false)
            return;
        await SelectAt(row);
    }

    private async Task SelectAt(int row)
    {
        TValue chosen = ValueSelector(Items[_visible[row]]);
        Value = chosen;
        if (Editable)
        {
            _text = TextOf(chosen);
            GiveText();
            // Set after GiveText, so the value returning through the parameters matches and leaves
            // the box alone.
            _externalText = _text;
        }
        Close();
        await ValueChanged.InvokeAsync(chosen);
    }

    // -- typing into an editable combo box ----------------------------------

    /// <summary>
    /// Narrows the suggestions to what is typed and opens them while any row matches; commits the
    /// text as it goes unless <see cref="CommitOnBlur"/> is set.
    /// </summary>
    private async Task OnTextInput(ChangeEventArgs e)
    {
        if (Disabled)
            return;
        _text = e.Value?.ToString() ?? string.Empty;
        _filtering = true;
        RefreshVisible();
        // Typing drops the highlight, so Enter commits the text rather than a row.
        _activeIndex = -1;
        // Typing opens the list only while some row matches, and closes it when none do.
        _open = !Disabled && _visible.Count > 0;
        _needsPosition = _open;

        if (!CommitOnBlur)
            await CommitAsync(_text);
    }

    private Task OnTextCommit(ChangeEventArgs e) => CommitAsync(e.Value?.ToString() ?? string.Empty);

    private async Task CommitAsync(string text)
    {
        if (Disabled)
            return;

        _text = text;
        // An unchanged text raises no ValueChanged, so a value echoed back by the parent does not
        // fire another round. _text is still updated first.
        if (string.Equals(TextOf(Value), text, StringComparison.Ordinal))
            return;

        // Recording the committed text as the last external value means that, when the parent
        // hands it back as Value, OnParametersSet does not treat it as new and overwrite what is
        // typed.
        _externalText = text;
        // The double cast cannot fail here: OnParametersSet throws for an editable box unless
        // TValue is string.
        Value = (TValue)(object)text;
        await ValueChanged.InvokeAsync(Value!);
    }

    private async Task OnTextKey(KeyboardEventArgs e)
    {
        if (Disabled)
            return;

        switch (e.Key)
        {
            case "ArrowDown":
                if (_open) _activeIndex = ComboBoxNavigation.Step(_activeIndex, +1, DisabledFlags());
                else Open();
                break;
            case "ArrowUp":
                if (!_open) Open();
                else _activeIndex = ComboBoxNavigation.Step(_activeIndex, -1, DisabledFlags());
                break;
            case "Enter":
                if (_open && _activeIndex >= 0)
                    await SelectAt(_activeIndex);
                else
                {
                    //Enter over no highlighted row commits what is typed.
                    await CommitAsync(_text);
                    // Enter over no highlighted row commits the text and then closes the list,
                    // whether or not it was open.
                    Close();
                }
                break;
            case "Escape":
            case "Esc":
            // Tab closes the list without cancelling the key, so focus still moves on.
            case "Tab":
                Close();
                break;
        }
    }

    /// <summary>Closes the suggestions when focus leaves the field.</summary>
    private void OnFocusOut()
    {
        if (!_open)
            return;

        Close();
        StateHasChanged();
    }

    /// <summary>
    /// Closes the suggestions when the page dismisses them — a scroll that takes the field away,
    /// for one.
    /// </summary>
    [JSInvokable]
    public void OnDismiss()
    {
        if (!_open)
            return;

        Close();
        // Invoked from script, so nothing re-renders unless it is requested.
        StateHasChanged();
    }

    // -- keyboard navigation ------------------------------------------------

    /// <summary>
    /// A key the field captured in the browser. Closed, a navigation key or a printable letter
    /// opens the list; open, the keys move through it, choose a row, close it or type ahead.
    /// </summary>
    [JSInvokable]
    public async Task OnKey(string key, bool alt, bool ctrl, bool meta, bool shift)
    {
        if (Disabled)
            return;

        if (!_open)
        {
            switch (key)
            {
                case "ArrowDown":
                case "ArrowUp":
                case "Enter":
                case " ":
                case "Spacebar":
                    Open();
                    break;
                default:
                    // Only a single-character key with no Ctrl, Meta or Alt counts as typing,
                    // which makes key[0] that character.
                    if (!IsPrintable(key, ctrl, meta, alt))
                        return;
                    Open();
                    ApplyType(key[0]);
                    break;
            }
            // This is called from script rather than through an event callback, so the render has
            // to be requested here.
            StateHasChanged();
            return;
        }

        switch (key)
        {
            case "ArrowDown":
                _activeIndex = ComboBoxNavigation.Step(_activeIndex, +1, DisabledFlags());
                break;
            case "ArrowUp":
                _activeIndex = ComboBoxNavigation.Step(_activeIndex, -1, DisabledFlags());
                break;
            case "Home":
                _activeIndex = ComboBoxNavigation.First(DisabledFlags());
                break;
            case "End":
                _activeIndex = ComboBoxNavigation.Last(DisabledFlags());
                break;
            case "Enter":
            case " ":
            case "Spacebar":
                if (_activeIndex >= 0)
                {
                    await SelectAt(_activeIndex);
                }
                else
                {
                    Close();
                }
                break;
            case "Escape":
            case "Esc":
            case "Tab":
                Close();
                break;
            default:
                if (!IsPrintable(key, ctrl, meta, alt))
                    return;
                ApplyType(key[0]);
                break;
        }
        StateHasChanged();
    }

    // -- typed letters -------------------------------------------------------

    private void ApplyType(char ch)
    {
        var now = Environment.TickCount64;
        // Strikes more than 700 ms apart start a new word. Keys at 0 ms and 500 ms extend one
        // word; a third key at 1300 ms starts over.
        bool fresh = now - _typeAt > 700;
        _typeAt = now;

        // The buffer and a starting cursor come back together, so the search below begins from the
        // row the word points at rather than always from the top.
        var (buffer, cursor) = ComboBoxNavigation.Type(_typeBuffer, ch, _activeIndex, fresh);
        _typeBuffer = buffer;

        int match = ComboBoxNavigation.Typeahead(buffer, Labels(), cursor, DisabledFlags());
        if (match >= 0)
            _activeIndex = match;
    }

    private static bool IsPrintable(string key, bool ctrl, bool meta, bool alt) =>
        key.Length == 1 && !ctrl && !meta && !alt;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // A single reference is made on the first render and handed to every script call that
        // calls back into this instance.
        if (firstRender)
            _self = DotNetObjectReference.Create(this);

        //A select's field hands its keys to OnKey; an editable one reads its own input's keys.
        if (firstRender && !Editable)
            await _interop.WiringAsync("fentatiaComboBox.bind", "the closed field stops swallowing the keys the list navigates with",
                () => JS.InvokeVoidAsync("fentatiaComboBox.bind", _trigger, _self).AsTask());

        if (_giveText)
        {
            _giveText = false;
            await _interop.WiringAsync("fentatiaTextBox.setText", "a value chosen or set elsewhere does not replace what was typed in the box",
                () => JS.InvokeVoidAsync("fentatiaTextBox.setText", _trigger, _text).AsTask());
        }

        // Any time the list is found closed after a render, its dismiss watcher is released.
        if (!_open)
        {
            await StopWatchingAsync();
            return;
        }

        if (_needsPosition)
        {
            _needsPosition = false;
            // Recording the highlight at opening means the branch below does not scroll the list
            // again for a row that has not moved.
            _scrolledActive = _activeIndex;
            await _interop.WiringAsync("fentatiaComboBox.open", "the list is not placed under its field",
                () => JS.InvokeVoidAsync("fentatiaComboBox.open", _listId, _trigger).AsTask());
            // The watcher is registered once and kept until StopWatchingAsync clears the flag.
            if (!_watching)
            {
                // The flag takes the result of the call, so a wiring attempt that does not report
                // success is tried again at the next opening.
                _watching = await _interop.WiringAsync("fentatiaPopupDismiss.watch", "the open list stays where it is when the page scrolls its field away",
                    () => JS.InvokeVoidAsync("fentatiaPopupDismiss.watch", _listId, _trigger, _self).AsTask());
            }
        }
        else if (_activeIndex != _scrolledActive)
        {
            _scrolledActive = _activeIndex;
            await _interop.WiringAsync("fentatiaComboBox.scrollActive", "the highlighted option is not brought into view",
                () => JS.InvokeVoidAsync("fentatiaComboBox.scrollActive", _listId).AsTask());
        }
    }

    private async ValueTask StopWatchingAsync()
    {
        if (!_watching)
            return;

        // Cleared before the call, so a second close does not release the watcher twice.
        _watching = false;
        await _interop.WiringAsync("fentatiaPopupDismiss.close", "the closed list leaves its dismiss watcher behind in the browser",
            () => JS.InvokeVoidAsync("fentatiaPopupDismiss.close", _listId).AsTask());
    }

    public async ValueTask DisposeAsync()
    {
        // The watcher is released while the .NET reference it calls back into is still alive; the
        // reference is disposed afterwards.
        await StopWatchingAsync();
        _self?.Dispose();
    }
}
