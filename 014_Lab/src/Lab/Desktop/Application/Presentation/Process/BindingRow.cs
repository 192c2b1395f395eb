using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>
/// One bindable point on the screen. Exposed directly as a grid row so a dropdown
/// write lands on the live channel definition, with no translation step between them.
/// </summary>
public sealed class BindingRow
{
    private readonly Func<ChannelBinding?>                                        _ensureBinding;
    private readonly Func<string, OpcUaDataType?>?                                _resolveTagType;
    private readonly Func<string, ApplicationDataType?>?                          _resolveVariableType;
    private readonly Func<IReadOnlyList<BindingSourceChoice>>                     _availableSources;
    private readonly Func<BindingRow, string?>?                                   _sharedWriters;
    private readonly IStringLocalizer                                             _text;
    private readonly IStringLocalizer                                             _vocabulary;
    private ChannelBinding?                                                       _binding;

    public BindingRow(
        ProcessChannel                       channel,
        ChannelBinding?                      binding,
        Func<ChannelBinding?>                ensureBinding,
        IStringLocalizer                     text,
        IStringLocalizer                     vocabulary,
        Func<string, OpcUaDataType?>?        resolveTagType       = null,
        Func<IReadOnlyList<BindingSourceChoice>>? availableSources = null,
        Func<BindingRow, string?>?           sharedWriters        = null,
        Func<string, ApplicationDataType?>?  resolveVariableType  = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(vocabulary);

        Channel              = channel;
        _binding             = binding;
        _ensureBinding       = ensureBinding;
        _text                = text;
        _vocabulary          = vocabulary;
        _resolveTagType      = resolveTagType;
        _resolveVariableType = resolveVariableType;
        // With no source provider the row offers only the "none" option.
        _availableSources    = availableSources ?? new Func<IReadOnlyList<BindingSourceChoice>>(() => new[] { BindingSourceChoice.None(vocabulary) });
        _sharedWriters       = sharedWriters;
    }

    public ProcessChannel  Channel { get; }
    public ChannelBinding? Binding => _binding;

    public string          ChannelName  => Channel.Name;
    public string          ChannelLabel => Channel.DisplayLabel;
    public ChannelRole     Role         => Channel.Role;
    public ApplicationDataType DataType => Channel.DataType;
    public string?         EngineeringUnit => Channel.EngineeringUnit;

    // ---------------- Source dropdown ----------------

    /// <summary>
    /// The selected option's stable key. Keys tag and variable bindings in one namespace, so
    /// a cell can hold one value even though the two sources are separate collections.
    /// </summary>
    public string Source =>
        _binding?.TagKey      is { } tag ? FindTagChoice(tag)?.Key      ?? BindingSourceChoice.UnavailableTag(tag, _text).Key :
        _binding?.VariableKey is { } var ? FindVariableChoice(var)?.Key ?? BindingSourceChoice.UnavailableVariable(var, _text).Key :
                                           BindingSourceChoice.None(_vocabulary).Key;

    /// <summary>
    /// The options the cell offers. If the bound tag has been deleted, a stand-in carrying
    /// its key is added, so the grid has a selected value to match and the saved binding is
    /// not silently rewritten just by opening the screen.
    /// </summary>
    public IReadOnlyList<BindingSourceChoice> SourceOptions
    {
        get
        {
            IReadOnlyList<BindingSourceChoice> offered = Offer();

            // The current selection must be a member of the items the cell is given, or the
            // grid has nothing to match the model value against and falls back to the first.
            if (_binding?.TagKey is { } tagKey)
            {
                // The bound tag is looked up in all sources, not just offered ones, so a tag that
                // exists but does not fit the role is told apart from one that is gone.
                if (FindTagChoice(tagKey) is not { } bound)
                {
                    return [BindingSourceChoice.UnavailableTag(tagKey, _text), .. offered];
                }

                if (!Offers(bound))
                {
                    // The tag exists but is filtered out for this role; it is shown as not offered
                    // instead of being dropped from the list.
                    return [bound.NotOfferedFor(Role, _text), .. offered];
                }
            }
            else if (_binding?.VariableKey is { } variableKey
                && FindVariableChoice(variableKey) is null)
            {
                return [BindingSourceChoice.UnavailableVariable(variableKey, _text), .. offered];
            }

            return offered;
        }
    }

    /// <summary>The variable a point reads from when it does not bind to a tag.</summary>
    public string? VariableKey
    {
        get => _binding?.VariableKey;
        set
        {
            // Setting a variable creates the binding first, even when value is null.
            ChannelBinding binding = EnsureBinding();
            // An unchanged value returns early so the binding is not rebound to the same source.
            if (binding.VariableKey == value)
            {
                return;
            }

            binding.BindToVariable(value);
        }
    }

    /// <summary>
    /// The everyday name. Stored with the binding rather than on the channel.
    /// </summary>
    public string? Alias
    {
        get => _binding?.Alias;
        set
        {
            // Whitespace-only input clears the alias; other input is stored trimmed.
            string? resolved = string.IsNullOrWhiteSpace(value) ? null : value.Trim();

            // Clearing an empty cell must not create a binding it has no task for.
            if (_binding is null && resolved is null)
            {
                return;
            }

            EnsureBinding().Alias = resolved;
        }
    }

    /// <summary>
    /// The value when it was read. Carried on the row so the list can redraw the
    /// text at once when the operator changes how values are written, instead of waiting
    /// for the next refresh.
    /// </summary>
    public string? CurrentDisplay { get; set; }

    /// <summary>
    /// The live reading in the operator's chosen style.
    /// </summary>
    /// <remarks>
    /// A point bound to a variable of known type reads as that type's picture; the
    /// shared formatter renders the rest.
    /// </remarks>
    public string? ReadingText(object? value, ILocalizationService localization)
    {
        // Falls through to the shared formatter when the variable type cannot be resolved or the
        // picture is null.
        if (!string.IsNullOrWhiteSpace(VariableKey)
            && _resolveVariableType?.Invoke(VariableKey) is { } variableType
            && PointPicture.Of(variableType, value, assetPath: null, vocabulary: _vocabulary) is { } picture)
        {
            // A gap picture reads as no text at all instead of falling back to the formatter.
            return picture.IsGap ? null : picture.Words;
        }

        return ValueReadout.Text(value, localization);
    }

    /// <summary>
    /// Why the binding cannot be used, or <c>null</c> when it can, or when its source type
    /// is not known - a removed tag has nothing to compare against.
    /// </summary>
    public string? TypeError
    {
        get
        {
            // A tag binding is judged only against the tag and returns here, so a variable key on
            // the same binding is never checked.
            if (!string.IsNullOrWhiteSpace(TagKey))
            {
                // An unresolvable tag type, such as a removed tag, gives no error.
                if (_resolveTagType?.Invoke(TagKey) is { } writerType
                    && !ApplicationDataTypeCompatibility.IsCompatible(DataType, writerType))
                {
                    // The OPC UA type is passed as is; only the channel's type goes through the
                    // localized category names.
                    return _text["Binding_TypeMismatch", writerType, Shell.ValueCategoryNames.For(DataType, _vocabulary)].Value;
                }

                return null;
            }

            // Variables use the looser Accepts rule here, not the compatibility table used for
            // tags.
            if (!string.IsNullOrWhiteSpace(VariableKey)
                && _resolveVariableType?.Invoke(VariableKey) is { } writerVariableType
                && !Accepts(DataType, writerVariableType))
            {
                return _text["Binding_VariableTypeMismatch",
                    Shell.ValueCategoryNames.For(writerVariableType, _vocabulary),
                    Shell.ValueCategoryNames.For(DataType, _vocabulary)].Value;
            }

            return null;
        }
    }

    /// <summary>Whether <see cref="TypeError"/> has anything to say.</summary>
    public bool HasTypeError => TypeError is not null;

    /// <summary>Who else drives this binding, or nothing when no one does.</summary>
    public string? SharedWritersText => _sharedWriters?.Invoke(this);

    /// <summary>Whether that line has anything to say, so the cell can collapse.</summary>
    public bool HasSharedWriters => !string.IsNullOrEmpty(SharedWritersText);

    private IReadOnlyList<BindingSourceChoice> Offer()
    {
        var result = new List<BindingSourceChoice>();
        // Calls the source provider afresh on every read, so the list follows library changes
        // without a rebuild.
        result.AddRange(_availableSources().Where(Offers));
        return result;
    }

    /// <remarks>
    /// The same column offers tags and variables side by side: a readable role needs a
    /// source that can be read, any other role one that can be written.
    /// </remarks>
    private bool Offers(BindingSourceChoice choice) =>
        Role.IsReadable() ? choice.CanRead : choice.CanWrite;

    /// <summary>
    /// Whether a variable can feed a channel. A text channel takes any type and a float
    /// channel takes an integer too; other types must match.
    /// </summary>
    private static bool Accepts(ApplicationDataType channelType, ApplicationDataType outputType) =>
        channelType switch
        {
            ApplicationDataType.String => true,
            ApplicationDataType.Real => outputType is ApplicationDataType.Integer or ApplicationDataType.Real,
            _ => channelType == outputType
        };

    /// <summary>
    /// Tag keys match ignoring case; variable keys below must match exactly.
    /// </summary>
    private BindingSourceChoice? FindTagChoice(string tagKey) =>
        _availableSources().FirstOrDefault(
            choice => choice.TagKey is not null
                && string.Equals(choice.TagKey, tagKey, StringComparison.OrdinalIgnoreCase));

    private BindingSourceChoice? FindVariableChoice(string variableKey) =>
        _availableSources().FirstOrDefault(
            choice => choice.VariableKey is not null
                && string.Equals(choice.VariableKey, variableKey, StringComparison.Ordinal));

    /// <summary>
    /// The factory runs at most once per row once it returns a binding; a null result leaves the
    /// field null and it runs again next time.
    /// </summary>
    private ChannelBinding EnsureBinding() => _binding ??= _ensureBinding();

    /// <summary>Selects a valid source option by its value.</summary>
    public bool TrySelectSource(string sourceKey)
    {
        BindingSourceChoice? choice = Offer()
            .FirstOrDefault(candidate => string.Equals(candidate.Key, sourceKey, StringComparison.Ordinal));
        if (choice is null || !choice.IsSelectable)
        {
            return false;
        }

        if (choice.TagKey is { } tagKey)
        {
            TagKey = tagKey;
            return true;
        }

        if (choice.VariableKey is { } variableKey)
        {
            VariableKey = variableKey;
            return true;
        }

        // None selected: clear the source without creating a binding.
        _binding?.ClearSource();
        return true;
    }

    /// <summary>The bound library tag, or <c>null</c> when there is none.</summary>
    public string? TagKey
    {
        get => _binding?.TagKey;
        set
        {
            ChannelBinding binding = EnsureBinding();
            // Unchanged keys return early; keys are compared ordinally here even though
            // FindTagChoice matches ignoring case.
            if (binding.TagKey == value)
            {
                return;
            }
            binding.BindToTag(value);
        }
    }
}
