using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Launcher.Resources;
using Lab.Desktop.Web.Components.Layout;
using Microsoft.Extensions.Localization;
using WebResources = Lab.Desktop.Web.Resources;

namespace Lab.Desktop.Launcher.Core;

/// <summary>
/// The always-present back channel to the user: the tray shows the connection state and a
/// RECORDING state, and posts OS toasts for warnings and alarms, even with the console window
/// closed. Only the tray menu's Exit ends a session.
/// </summary>
internal sealed class TrayIconController : IDisposable
{
    private readonly IConnectionHealthService _health;
    private readonly IStringLocalizer<ShellStrings> _text;
    private readonly IStringLocalizer<WebResources.ShellStrings> _statusText;
    private readonly Func<Task<bool>> _hasRunningAcquisition;
    private readonly Action _openRequested;
    private readonly Action _exitRequested;
    private readonly WindowsToastNotifier? _notifications;
    private readonly TrayIcon _icon;
    private readonly NativeMenuItem _openItem;
    private readonly NativeMenuItem _statusItem;
    private Bitmap? _brandIcon;
    private readonly DispatcherTimer _recordingPoll;
    private ShellBrand _brand = ShellBrand.Product;

    private bool _isRecording;
    private bool _iconHidden;
    private volatile bool _disposed;

    private const string GlyphPath = "M69.3 27 A30 30 0 1 0 80 50 L56 50";

    public TrayIconController(
        IConnectionHealthService health,
        IStringLocalizer<ShellStrings> text,
        IStringLocalizer<WebResources.ShellStrings> statusText,
        Func<Task<bool>> hasRunningAcquisition,
        Action openRequested,
        Action exitRequested,
        WindowsToastNotifier? notifications)
    {
        _health = health;
        _text = text;
        _statusText = statusText;
        _hasRunningAcquisition = hasRunningAcquisition;
        _openRequested = openRequested;
        _exitRequested = exitRequested;
        _notifications = notifications;
        // _brand is still the default here; ApplyBrand rewrites this header when the launch's
        // brand arrives.
        _openItem = new NativeMenuItem(_text["Tray_Open", _brand.Name]);
        _openItem.Click += (_, _) => _openRequested();

        _statusItem = new NativeMenuItem
        {
            // Informational only — the badge already answers this at a glance; the item is
            // for someone who wants the exact reason.
            IsEnabled = false
        };

        var exitItem = new NativeMenuItem(_text["Tray_Exit"]);
        exitItem.Click += (_, _) => RequestExit();

        _icon = new TrayIcon
        {
            Menu = new NativeMenu
            {
                _openItem,
                new NativeMenuItemSeparator(),
                _statusItem,
                new NativeMenuItemSeparator(),
                exitItem
            },
            IsVisible = true
        };
        // A plain click on the icon opens the console, same as the menu's Open item.
        _icon.Clicked += (_, _) => _openRequested();

        UpdateVisuals();
        if (_notifications != null)
            _notifications.Activated += OnNotificationActivated;
        _health.Changed += OnHealthChanged;

        // The RECORDING state needs the running-acquisition answer, which is an async query
        // the health stream doesn't carry — so a slow timer keeps it honest.
        _recordingPoll = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(15) };
        // Exceptions are swallowed inside RefreshRecordingAsync, so this async void handler cannot
        // crash the dispatcher.
        _recordingPoll.Tick += async (_, _) => await RefreshRecordingAsync();
        _recordingPoll.Start();
        // Immediate first query so the recording state does not wait 15 s for the first tick.
        _ = RefreshRecordingAsync();
    }

    /// <summary>Posts a warning toast.</summary>
    public void ShowWarning(string title, string message)
    {
        if (_disposed)
            return;
        try
        {
            ShowToast(title, message);
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>Posts a study alarm toast, titled with its priority.</summary>
    public void ShowAlarm(string title, string message, AlarmPriority priority)
    {
        if (_disposed)
            return;
        try
        {
            // Priority is passed as a format argument, so the localized title decides where it
            // appears.
            ShowToast(_text["Tray_AlarmTitle", priority, title], message);
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>Posts a stop-interlock trip as a toast.</summary>
    public void ShowStopInterlock(string title, string message)
    {
        if (_disposed)
            return;
        try
        {
            ShowToast(title, message);
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>Applies the launch's brand to the tray surfaces: the tooltip/menu title use the
    /// brand name, and the status badge is painted over the brand's own icon (falling back to the
    /// compiled-in tile when no icon is decoded).</summary>
    public void ApplyBrand(ShellBrand brand)
    {
        if (_disposed)
            return;
        // The old bitmap is disposed only after the new one is installed, so UpdateVisuals never
        // draws a disposed bitmap.
        var previous = _brandIcon;
        _brand = brand;
        _brandIcon = NativeBrandIcon.Decode(brand.Icon);
        previous?.Dispose();
        _openItem.Header = _text["Tray_Open", brand.Name];
        UpdateVisuals();
    }

    private void RequestExit()
    {
        // Hiding first marks _iconHidden, so health or recording updates arriving before exit do
        // not redraw the icon.
        HideIcon();
        // Defer the close behind the tray's own close: exiting synchronously while the click is
        // still being raised would race the TrayIcon teardown.
        Dispatcher.UIThread.Post(_exitRequested, DispatcherPriority.Background);
    }

    private void HideIcon()
    {
        if (_disposed)
            return;
        _iconHidden = true;
        _icon.IsVisible = false;
    }

    /// <summary>Re-shows a hidden tray icon, rebuilt from the latest health and brand state.</summary>
    public void RestoreIcon()
    {
        // No-op unless HideIcon ran; a visible icon needs no rebuild.
        if (_disposed || !_iconHidden)
            return;
        _iconHidden = false;
        _icon.IsVisible = true;
        UpdateVisuals();
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _recordingPoll.Stop();
        _health.Changed -= OnHealthChanged;
        // Only this controller's subscription goes; the notifier itself is not owned here.
        if (_notifications != null)
            _notifications.Activated -= OnNotificationActivated;
        _icon.IsVisible = false;
        _icon.Dispose();
        _brandIcon?.Dispose();
        _brandIcon = null;
    }

    private void ShowToast(string title, string message)
    {
        _notifications?.Show(title, message);
    }

    private void OnNotificationActivated(object? sender, EventArgs e)
    {
        // ToastNotificationManager's handler arrives off the UI thread.
        Dispatcher.UIThread.Post(_openRequested);
    }
    private void OnHealthChanged(object? sender, EventArgs e)
    {
        if (_disposed)
            return;

        // Changed may be raised off the UI thread; tray properties must be set on it.
        Dispatcher.UIThread.Post(UpdateVisuals);
    }

    private async Task RefreshRecordingAsync()
    {
        if (_disposed)
            return;

        bool recording;
        try
        {
            recording = await _hasRunningAcquisition();
        }
        catch
        {
            return;
        }

        // Redraws only on a change, so the 15 s poll does not re-render an unchanged icon.
        if (recording != _isRecording)
        {
            _isRecording = recording;
            UpdateVisuals();
        }
    }

    private void UpdateVisuals()
    {
        // While hidden, updates are skipped; RestoreIcon redraws from current state instead.
        if (_disposed || _iconHidden)
            return;

        var health = _health.Connector;
        var status = ConnectorHealthLine.Text(health, _statusText);
        var color = health.Health;

        _icon.ToolTipText = _isRecording
            ? _text["Tray_TooltipRecording", _brand.Name, status]
            : _text["Tray_Tooltip", _brand.Name, status];
        _statusItem.Header = _isRecording ? _text["Tray_StatusRecording", status] : status;
        _icon.Icon = RenderIcon(color);
    }

    /// <summary>Draws a 64×64 PNG — the product icon with a small filled status badge at the
    /// bottom-right — wrapped as a WindowIcon for the tray.</summary>
    private WindowIcon RenderIcon(ConnectionHealth health)
    {
        // 64×64 at 96 DPI, so one device pixel equals one drawing unit and the badge math uses
        // plain pixels.
        using var target = new RenderTargetBitmap(new PixelSize(64, 64), new Avalonia.Vector(96, 96));
        using (var ctx = target.CreateDrawingContext())
        {
            if (_brandIcon is { } brand)
                NativeBrandIcon.DrawFitted(ctx, brand, 64);
            else
                DrawBrandTile(ctx, size: 64);

            var (r, g, b) = HealthRgb(health);
            var fill = new SolidColorBrush(Color.FromRgb(r, g, b));
            var ring = new Pen(new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)), 2);
            // 64 × 0.40 = 25.6 px; the 1 px inset keeps the 2 px ring from clipping at the
            // bottom-right edge.
            const double BadgeDiameter = 64 * 0.40;
            var center = new Rect(64 - BadgeDiameter - 1, 64 - BadgeDiameter - 1, BadgeDiameter, BadgeDiameter);
            ctx.DrawEllipse(fill, ring, center);
        }

        // The stream is not disposed here because WindowIcon reads from it; position reset so it
        // reads from the PNG start.
        var stream = new MemoryStream();
        target.Save(stream);
        stream.Position = 0;
        return new WindowIcon(stream);
    }

    /// <summary>Compiled-in fallback tile for when no brand icon is decoded.</summary>
    private static void DrawBrandTile(DrawingContext ctx, int size)
    {
        // Corner radius as a fraction of size: 0.227 × 64 ≈ 14.5 px.
        const double CornerRadius = 0.227;
        const double GlyphFraction = 0.62;
        const double GlyphInkSize = 74;
        const double Center = 50;
        const double StrokeWidth = 14;

        var tile = new SolidColorBrush(Color.FromRgb(3, 105, 161));
        ctx.DrawRectangle(tile, null, new RoundedRect(new Rect(0, 0, size, size), size * CornerRadius));

        var glyph = StreamGeometry.Parse(GlyphPath);
        // Glyph path is drawn in a 100-unit box centred on 50 with about 74 units of ink; scaling
        // that ink to 62% of the tile gives 0.62 × 64 / 74 ≈ 0.536.
        var scale = GlyphFraction * size / GlyphInkSize;
        // Order matters: centre the path on the origin, scale, then move to the tile centre (32,
        // 32).
        glyph.Transform = new MatrixTransform(
            Matrix.CreateTranslation(-Center, -Center) *
            Matrix.CreateScale(scale, scale) *
            Matrix.CreateTranslation(size / 2.0, size / 2.0));
        // Stroke width scales with the glyph so a 14-unit stroke stays proportional (≈ 7.5 px at
        // 64).
        var strokePen = new Pen(Brushes.White, StrokeWidth * scale)
        {
            LineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        ctx.DrawGeometry(null, strokePen, glyph);
    }

    /// <summary>
    /// Any state other than the three listed, including unknown and disabled ones, gets the grey badge.
    /// </summary>
    private static (byte R, byte G, byte B) HealthRgb(ConnectionHealth health) => health switch
    {
        ConnectionHealth.Online => (22, 198, 12),
        ConnectionHealth.Partial => (255, 200, 61),
        ConnectionHealth.Offline => (232, 17, 35),
        _ => (138, 138, 138)
    };
}
