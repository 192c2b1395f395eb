using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Lab.Desktop.Application.Shell;

/// <summary>Where feedback lives: next to the action that caused it.
/// <para>
/// One per surface — see <see cref="ActionFeedRouter"/> for how that composes with the shell footer. <c>Text</c> is
/// instance state rather than static, so each surface shows only its own feedback.
/// </para>
/// <para>
/// Every change is posted through an injected <see cref="IUiDispatcher"/>, and the expiry is a discrete Task per
/// publish: every <c>Report</c> replaces <c>Text</c>, bumps the version and starts a fresh lifetime, and the expiry
/// retires only the publish it was started for.
/// </para>
/// </summary>
public sealed class ActionFeed : INotifyPropertyChanged, IActionFeed
{
    private readonly IUiDispatcher _dispatcher;
    private readonly TimeSpan _successLifetime;
    private readonly TimeSpan _errorLifetime;

    /// <summary>Increments on every <see cref="Report"/>, so an expiry can tell the publish it was started for
    /// from one that has since replaced it. Checked on the UI dispatcher, where reports also run.</summary>
    private int _version;

    /// <summary>A committed change is informative and lasts a few seconds. A failure is the one to act on — it gets
    /// longer, so nobody has to be watching the instant it lands.</summary>
    private static readonly TimeSpan SuccessLifetime = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan ErrorLifetime = TimeSpan.FromSeconds(10);

    /// <summary>Production entry point with the standard lifetimes; the internal constructor lets tests shorten
    /// them.</summary>
    public ActionFeed(IUiDispatcher dispatcher) : this(dispatcher, SuccessLifetime, ErrorLifetime)
    {
    }

    internal ActionFeed(IUiDispatcher dispatcher, TimeSpan successLifetime, TimeSpan errorLifetime)
    {
        _dispatcher = dispatcher;
        _successLifetime = successLifetime;
        _errorLifetime = errorLifetime;
    }

    /// <summary>Raised on the UI dispatcher.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Empty means nothing to show; the view collapses rather than leaving a gap.</summary>
    public string Text { get => _text; set => SetField(ref _text, value); }

    private string _text = string.Empty;

    /// <summary>Whether <see cref="Text"/> is a refusal.</summary>
    public bool IsError { get => _isError; set => SetField(ref _isError, value); }

    /// <summary>The action offered beside <see cref="Text"/>, or null.</summary>
    public ActionFeedOffer? Offer { get => _offer; private set => SetField(ref _offer, value); }

    private ActionFeedOffer? _offer;
    private bool _isError;

    /// <inheritdoc />
    public void Report(string message, bool isError = false) => Publish(message, isError, null, null);

    /// <inheritdoc />
    public void Report(string message, ActionFeedOffer offer)
    {
        ArgumentNullException.ThrowIfNull(offer);
        Publish(message, isError: false, offer, null);
    }

    /// <inheritdoc />
    public void ReportRefusal(string message, object subject)
    {
        ArgumentNullException.ThrowIfNull(subject);
        Publish(message, isError: true, null, subject);
    }

    /// <inheritdoc />
    public void Withdraw(object subject)
    {
        ArgumentNullException.ThrowIfNull(subject);

        // Version-gated like an expiry: only the refusal reported for this subject leaves,
        // and only if nothing else spoke in between.
        _dispatcher.Post(() =>
        {
            // Only the refusal for this subject is withdrawn. Any later report has replaced
            // _subject, so this becomes a no-op.
            if (_subject is null || !_subject.Equals(subject))
            {
                return;
            }

            // Bumping the version makes the pending expiry for the withdrawn publish find a
            // mismatch and do nothing.
            _version++;
            Clear();
        });
    }

    /// <summary>Takes the current offer and runs it, telling the view the offer is gone.</summary>
    public Task RunOfferAsync()
    {
        // The exchange means two quick clicks run the offer once; the second finds null.
        ActionFeedOffer? offer = Interlocked.Exchange(ref _offer, null);

        // Nothing offered, nothing to run.
        if (offer is null)
        {
            return Task.CompletedTask;
        }

        // The field was taken directly rather than through SetField, so the change notice is
        // raised here, on the dispatcher.
        _dispatcher.Post(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Offer))));
        return offer.RunAsync();
    }

    /// <summary>A user's shut, not an expiry — same version gate, and the same unconditional Clear.</summary>
    public void Dismiss() => _dispatcher.Post(() =>
    {
        _version++;
        Clear();
    });

    private void Publish(string message, bool isError, ActionFeedOffer? offer, object? subject)
    {
        _dispatcher.Post(() =>
        {
            Text = message;
            IsError = isError;
            Offer = offer;
            _subject = subject;

            // The version is bumped after the fields are set and captured for this publish's own
            // expiry.
            int version = ++_version;

            // Empty clears immediately and owes no expiry.
            if (!string.IsNullOrEmpty(message))
            {
                // Example: report A at t0 (version 1) and report B at t3 (version 2). A's expiry
                // at t6 sees version 2 and does nothing; B clears at t13.
                _ = ExpireAsync(version, isError ? _errorLifetime : _successLifetime);
            }
        });
    }

    /// <summary>Retires the publish it was started for once its lifetime has passed; any later <c>Report</c>
    /// bumps <c>_version</c>, so a stale fire is a no-op and a <c>Dismiss</c> clears immediately and lets this
    /// fire idle.</summary>
    private async Task ExpireAsync(int version, TimeSpan lifetime)
    {
        // The delay may resume off the UI thread, so the check and the clear are posted back to
        // the dispatcher.
        await Task.Delay(lifetime).ConfigureAwait(false);

        _dispatcher.Post(() =>
        {
            if (version != _version)
            {
                return;
            }

            Clear();
        });
    }

    private void Clear()
    {
        Text = string.Empty;
        IsError = false;
        Offer = null;
        _subject = null;
    }

    /// <summary>Which refusal the current feedback reports, if any, so <see cref="Withdraw"/> takes down only
    /// that one.</summary>
    private object? _subject;

    /// <summary>The one place a publish reaches a view — on the dispatcher, so <c>Clear</c> cannot race a
    /// <c>Report</c> from another thread.</summary>
    private void SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // An unchanged value raises no event, so clearing feedback that is already clear stays
        // silent.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
