/*
 * Tracks the browser's rendered theme through JS interop. SyncAsync calls fentatiaTheme.observe
 * with a reference to this object and takes the reply as the first reading. After that, the page
 * pushes later changes through OnRenderedThemeChanged. Both paths go through Set, which raises
 * Changed only when the value differs from IsDark. DisposeAsync asks the page to stop observing
 * and releases the reference; it returns at once if no reference was ever created.
 */
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Microsoft.JSInterop;
using Lab.Desktop.Web.Hosting;

namespace Lab.Desktop.Web.Theme;

/// <summary>
/// Reports the appearance the browser is actually showing — the page's <c>data-theme</c> value —
/// and raises <see cref="Changed"/> when it moves, so a chart repaints in the colours in front of it.
/// </summary>
/// <remarks>
/// Until the browser answers, and where it never does, the appearance is estimated from the station
/// preference, falling back to the operating system's appearance when the preference names neither
/// light nor dark.
/// </remarks>
internal sealed class RenderedTheme : IRenderedTheme, IAsyncDisposable
{
    private readonly IJSRuntime _js;
    private readonly ILocalizationService _localization;
    private readonly ShellClientMarks _marks;
    /// <summary>
    /// Created on the first attempt and reused on retries, so the page always holds the same
    /// reference.
    /// </summary>
    private DotNetObjectReference<RenderedTheme>? _self;
    /// <summary>
    /// The call in flight, which concurrent SyncAsync callers share instead of starting a second
    /// one.
    /// </summary>
    private Task? _attempt;
    private bool _observing;
    /// <summary>
    /// Makes sure an observe failure is logged only once per instance.
    /// </summary>
    private bool _reported;
    private bool? _isDark;

    public RenderedTheme(IJSRuntime js, ILocalizationService localization, ShellClientMarks marks)
    {
        _js = js;
        _localization = localization;
        _marks = marks;
    }

    /// <summary>
    /// The estimate is computed once and cached. A later change to the preference doesn't alter it
    /// until the browser answers.
    /// </summary>
    public bool IsDark => _isDark ??= Estimate();

    public event EventHandler? Changed;

    public ValueTask SyncAsync()
    {
        // Once observing has begun, changes arrive through OnRenderedThemeChanged, so no further
        // calls are needed.
        if (_observing)
        {
            return ValueTask.CompletedTask;
        }

        // A finished or failed attempt is replaced on the next call; one still running is awaited
        // by every caller.
        if (_attempt is null || _attempt.IsCompleted)
        {
            _attempt = ReadAndObserveAsync();
        }

        return new ValueTask(_attempt);
    }

    [JSInvokable]
    public void OnRenderedThemeChanged(bool dark) => Set(dark);

    public async ValueTask DisposeAsync()
    {
        if (_self is null)
        {
            return;
        }

        try
        {
            // A disconnected circuit, invalid operation or cancellation is ignored. Only a
            // JavaScript error is logged, and the reference is released in every case.
            await _js.InvokeVoidAsync("fentatiaTheme.unobserve");
        }
        catch (JSDisconnectedException)
        {
        }
        catch (JSException problem)
        {
            AppLog.For(LogSource.Web).Warning(problem, "Web theme: fentatiaTheme.unobserve did not answer, so the page keeps watching [data-theme] for a circuit that is gone");
        }
        catch (InvalidOperationException)
        {
        }
        catch (TaskCanceledException)
        {
        }

        _self.Dispose();
        _self = null;
    }

    private async Task ReadAndObserveAsync()
    {
        _self ??= DotNetObjectReference.Create(this);
        try
        {
            var answer = await _js.InvokeAsync<string>("fentatiaTheme.observe", _self);
            // Set only after a reply arrives, so a failed attempt leaves SyncAsync able to retry.
            _observing = true;
            // Any reply other than "dark", including null, counts as light.
            Set(string.Equals(answer, "dark", StringComparison.OrdinalIgnoreCase));
        }
        catch (JSException problem)
        {
            if (!_reported)
            {
                _reported = true;
                AppLog.For(LogSource.Web).Warning(problem, "Web theme: fentatiaTheme.observe did not answer, so charts paint from the station preference instead of the appearance on screen");
            }
        }
        catch (Exception problem) when (problem is JSDisconnectedException or InvalidOperationException or TaskCanceledException)
        {
        }
    }

    private void Set(bool dark)
    {
        // Reading IsDark can fill in the estimate first. So if the estimate was already dark and
        // the browser reports dark, no Changed event is raised.
        if (IsDark == dark)
        {
            return;
        }

        _isDark = dark;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Any preference other than Dark or Light falls back to the operating system's appearance.
    /// </summary>
    private bool Estimate() => _localization.Settings.Theme switch
    {
        AppTheme.Dark => true,
        AppTheme.Light => false,
        _ => _marks.OsIsDark,
    };
}
