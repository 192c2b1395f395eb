using System.ComponentModel;
using System.Runtime.CompilerServices;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>One alarm behind the banner, as the page sees it.</summary>
public sealed class AlarmBannerRowViewModel : INotifyPropertyChanged
{
    private bool _canAck;
    private bool _isActive;
    private string _stateText = string.Empty;
    private string _sinceText = string.Empty;

    public AlarmBannerRowViewModel(AlarmDefinition alarm)
    {
        Alarm = alarm;
    }

    public AlarmDefinition Alarm { get; }

    public string Name => Alarm.Name;

    public string StateText
    {
        get => _stateText;
        private set => SetField(ref _stateText, value);
    }

    /// <summary>The date and time the alarm became active. Empty when the alarm is not active.</summary>
    public string SinceText
    {
        get => _sinceText;
        private set => SetField(ref _sinceText, value);
    }

    public bool CanAck
    {
        get => _canAck;
        private set => SetField(ref _canAck, value);
    }

    /// <summary>Whether the alarm is active. The page reads this rather than the definition, so the drawn row never disagrees with the drawn state.</summary>
    public bool IsActive
    {
        get => _isActive;
        private set => SetField(ref _isActive, value);
    }

    /// <summary>Reads the alarm's state and priority in the page's vocabulary, or by their identifiers when there is none.</summary>
    public void Refresh(ILocalizationService? localization, IStringLocalizer? vocabulary)
    {
        // The vocabulary-free branch writes enum identifiers, so row text stays readable even
        // without localization.
        StateText = vocabulary is not null
            ? $"{Lab.Desktop.Application.Shell.AlarmStateNames.For(Alarm.CurrentState, vocabulary)} · {AlarmPriorityNames.For(Alarm.Priority, vocabulary)}"
            : $"{Alarm.CurrentState} · {Alarm.Priority}";
        // A null ActiveSince gives empty text, and a row is still drawn for an inactive alarm that
        // awaits acknowledgement.
        SinceText = Alarm.ActiveSince() is { } settled ? DateTimeReadout.DateAndTime(settled, localization) : string.Empty;
        // Reflects only the alarm's acknowledgement state; the permission and surface checks live
        // in the banner's CanAck.
        CanAck = !Alarm.IsAcked;
        IsActive = Alarm.IsActive;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Raises nothing when the value is unchanged, so the once-a-tick Refresh stays quiet for a
        // steady alarm.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
