using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Launcher.Core;

/// <summary>
/// A small native question with two answers, standing alone like <see cref="StartupFailureDialog"/>: it completes
/// with true for the first (default) answer and false for the second, the Escape key or the title-bar close.
/// </summary>
internal static class ShellQuestionDialog
{
    public static Task<bool> ShowAsync(string title, string message, string yes, string no)
    {
        var completion = new TaskCompletionSource<bool>();
        var heading = new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        var body = new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.85,
            Margin = new Avalonia.Thickness(0, 10, 0, 0)
        };
        var yesButton = new Button { Content = yes, IsDefault = true, MinWidth = 110, HorizontalContentAlignment = HorizontalAlignment.Center };
        var noButton = new Button
        {
            Content = no,
            IsCancel = true,
            MinWidth = 110,
            Margin = new Avalonia.Thickness(8, 0, 0, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        var window = new Window
        {
            Title = title,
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
                Child = new StackPanel
                {
                    Children =
                    {
                        heading,
                        body,
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Margin = new Avalonia.Thickness(0, 22, 0, 0),
                            Children = { yesButton, noButton }
                        }
                    }
                }
            }
        };

        // The answer is set before Close, so the Closing handler's false cannot overwrite it.
        yesButton.Click += (_, _) => { completion.TrySetResult(true); window.Close(); };
        noButton.Click += (_, _) => { completion.TrySetResult(false); window.Close(); };
        window.Closing += (_, _) => completion.TrySetResult(false);
        WindowsCaptionColor.Follow(window);
        window.Show();
        window.Activate();
        return completion.Task;
    }
}

/// <summary>The first close to the tray: says where the station lives on and offers the real exit. True means exit now.</summary>
internal static class FirstCloseNoticeDialog
{
    public static Task<bool> ShowAsync(IStringLocalizer<Resources.ShellStrings> text) =>
        ShellQuestionDialog.ShowAsync(
            text["FirstClose_Title"].Value,
            text["FirstClose_Message"].Value,
            text["FirstClose_Exit"].Value,
            text["FirstClose_KeepRunning"].Value);
}

/// <summary>An exit while a run is recording: the operator confirms that the run ends. True means exit.</summary>
internal static class ExitConfirmationDialog
{
    public static Task<bool> ShowAsync(IStringLocalizer<Resources.ShellStrings> text) =>
        ShellQuestionDialog.ShowAsync(
            text["ExitConfirm_Title"].Value,
            text["ExitConfirm_Message"].Value,
            text["ExitConfirm_Exit"].Value,
            text["ExitConfirm_Cancel"].Value);
}
