using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Lab.Desktop.Application.Shell;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>One row of the selector's editor: the text a choice shows and the value it writes, side by side. Every change
/// to either column is reported to the editor.</summary>
public sealed class SelectorOptionRowViewModel : INotifyPropertyChanged
{
    private readonly Action _edited;
    private string _text;
    private string _valueText;

    internal SelectorOptionRowViewModel(SelectorOption option, Action edited)
    {
        ArgumentNullException.ThrowIfNull(option);
        _edited = edited;
        _text = option.Text;
        // A NaN or infinite value shows as an empty field, not as text that would not parse back.
        _valueText = double.IsFinite(option.Value) ? option.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;
    }

    /// <summary>The choice as read.</summary>
    public string Text
    {
        get => _text;
        set => SetEdited(ref _text, value ?? string.Empty);
    }

    /// <summary>What the choice means, as the person writes it.</summary>
    public string ValueText
    {
        get => _valueText;
        set => SetEdited(ref _valueText, value ?? string.Empty);
    }

    /// <summary>The choice taken from these fields. An unusable figure means no value (NaN).</summary>
    public SelectorOption ToOption() => new()
    {
        Text = Text.Trim(),
        Value = double.TryParse(ValueText, NumberStyles.Float, CultureInfo.InvariantCulture, out var taken)
                && double.IsFinite(taken)
            ? taken
            : double.NaN,
    };

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    // An unchanged value is neither announced nor reported as an edit.
    private void SetEdited<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // The comparison comes first, so re-setting the same text neither redraws nor marks the
        // editor as edited.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Notify(name ?? string.Empty);
        // The editor hears of the edit only after the change is announced, so it reads the new
        // value.
        _edited();
    }
}

/// <summary>Shared arithmetic over a selector's options, so every user matches a choice the same way. A choice is its
/// value, not its position, so everything here takes the value.</summary>
public static class SelectorOptions
{
    /// <summary>The offered choices with a finite value, free of any duplicated value. The first offering of a value
    /// stands.</summary>
    public static IReadOnlyList<SelectorOption> Declared(IReadOnlyList<SelectorOption>? options)
    {
        if (options is null || options.Count == 0) return Array.Empty<SelectorOption>();
        var kept = new List<SelectorOption>(options.Count);
        foreach (var option in options)
        {
            // Duplicates are judged by value alone. A later option with the same value but other
            // text is dropped, whatever it shows.
            if (option is not null && double.IsFinite(option.Value) && !kept.Exists(kept => Same(kept.Value, option.Value)))
            {
                kept.Add(option);
            }
        }
        return kept;
    }

    /// <summary>The choice the register's current value makes, or none where there is no current value or no choice for
    /// it.</summary>
    public static SelectorOption? Match(double? reading, IReadOnlyList<SelectorOption>? options)
    {
        // A NaN or infinite reading matches nothing, so a broken reading never selects a choice.
        if (reading is not { } taken || !double.IsFinite(taken) || options is null) return null;
        foreach (var option in options)
        {
            // The first option with the value wins, which agrees with Declared keeping the first
            // offering.
            if (option is not null && Same(option.Value, taken)) return option;
        }
        return null;
    }

    /// <summary>The word a choice names — its text, or where it has none, its value.</summary>
    public static string Name(SelectorOption? option) =>
        option is null ? string.Empty :
        option.Text.Length > 0 ? option.Text :
        option.Value.ToString("0.###############", CultureInfo.InvariantCulture);

    // Two values are the same choice where they are numerically one.
    private static bool Same(double left, double right) => Math.Abs(left - right) < double.Epsilon;
}
