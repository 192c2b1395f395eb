using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Lab.Desktop.Application.Diagnostics;

namespace Lab.Desktop.Launcher.Core;

/// <summary>
/// A small native notice for failures that prevent the shell window from ever opening —
/// otherwise the process would exit with no visible explanation. There is no parent window
/// in these paths, so it stands alone and completes only when the user closes it.
/// </summary>
internal static class StartupFailureDialog
{
    public static Task ShowAsync(StartupFailure failure)
    {
        // Completes on close rather than on Show, so callers awaiting this block until the user
        // has read the notice.
        var completion = new TaskCompletionSource();
        var title = new TextBlock { Text = failure.Title, FontSize = 17, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        var message = new TextBlock
        {
            Text = failure.Message,
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.85,
            Margin = new Avalonia.Thickness(0, 10, 0, 0)
        };
        var ok = new Button
        {
            Content = "Close",
            IsDefault = true,
            IsCancel = true,
            MinWidth = 110,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, 22, 0, 0),
            Children = { ok }
        };

        // Topmost and shown in the taskbar because no owner window exists to raise it or keep it
        // findable.
        var window = new Window
        {
            Title = "Fentatia Lab",
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = true,
            Topmost = true,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Icon = BrandIcon.TryLoad(),
            Content = new Border
            {
                Padding = new Avalonia.Thickness(24),
                Child = new StackPanel { Children = { title, message, footer } }
            }
        };

        // Close and Cancel both route through Close, so Enter, Escape and the title-bar button all
        // reach the Closing handler.
        ok.Click += (_, _) => window.Close();
        // TrySetResult because Closing can fire more than once if a close is cancelled and
        // retried; a second Set would throw.
        window.Closing += (_, _) => completion.TrySetResult();
        WindowsCaptionColor.Follow(window);
        window.Show();
        // Show alone may leave the notice behind other apps at startup; Activate gives it focus.
        window.Activate();
        return completion.Task;
    }
}
