/*
 * Shows a topmost consent window that asks the user to accept the terms and the desktop privacy
 * document, and returns a task that is true only if Accept is clicked. Accept stays disabled until
 * both checkboxes are ticked. The read buttons call ShowDocument, which shares a slug-keyed
 * dictionary of reader windows with the dialog so that each document opens once and every reader
 * closes with the dialog. A non-empty update list switches the wording to revision text and adds a
 * box of version changes, and an unconfigured options object adds a draft-build notice.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using BuildStrings = Lab.Desktop.Application.Resources.SettingsStrings;
using Media = Avalonia.Media;
using Lab.Desktop.Application.Legal;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Launcher.Core;

internal static class LegalAcceptanceDialog
{
    /// <summary>
    /// Returns before the user decides; the task is completed later by the click and closing
    /// handlers. Only the first TrySetResult takes effect, so Accept yields true, while Exit or
    /// closing the window any other way yields false.
    /// </summary>
    public static Task<bool> ShowAsync(
        DesktopLegalOptions options, IStringLocalizer<Resources.ShellStrings> text,
        IStringLocalizer<BuildStrings> legalText,
        IReadOnlyList<LegalDocumentUpdate> updates)
    {
        TaskCompletionSource<bool> completion = new();
        CheckBox terms = new() { Content = Wrapped(text["Legal_AcceptTerms"].Value) };
        CheckBox privacy = new() { Content = Wrapped(text["Legal_AcceptPrivacy"].Value) };
        Button accept = new() { Content = text["Legal_Accept"].Value, IsDefault = true, IsEnabled = false, MinWidth = 190, HorizontalContentAlignment = HorizontalAlignment.Center };
        Button exit = new() { Content = text["Legal_Exit"].Value, IsCancel = true, MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        // Both handlers recompute the same condition from both boxes, so unticking either box
        // disables Accept again.
        terms.IsCheckedChanged += (_, _) => accept.IsEnabled = terms.IsChecked == true && privacy.IsChecked == true;
        privacy.IsCheckedChanged += (_, _) => accept.IsEnabled = terms.IsChecked == true && privacy.IsChecked == true;

        // Open reader windows are tracked so closing the dialog also closes every document window.
        bool revision = updates.Count > 0;
        Window window = new()
        {
            Title = revision ? text["Legal_RevisionWindowTitle"].Value : text["Legal_WindowTitle"].Value,
            Width = 760, Height = 680, MinWidth = 620, MinHeight = 560, CanResize = true,
            ShowInTaskbar = true, Topmost = true,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Icon = BrandIcon.TryLoad()
        };
        // Keys are the document slugs ("terms", "privacy-desktop"), matched ordinally, so each
        // document has at most one reader window.
        Dictionary<string, Window> readers = new(StringComparer.Ordinal);

        Button terms_view = new() { Content = text["Legal_ReadTerms"].Value, MinWidth = 110 };
        terms_view.Click += (_, _) => ShowDocument(window, readers, text["Legal_TermsTitle"].Value,
            "terms", options, text, legalText);
        Button privacy_view = new() { Content = text["Legal_ReadPrivacy"].Value, MinWidth = 180 };
        privacy_view.Click += (_, _) => ShowDocument(window, readers, text["Legal_PrivacyTitle"].Value,
            "privacy-desktop", options, text, legalText);
        // The result is set before Close, so the TrySetResult(false) that the Closing handler then
        // runs is ignored and the task stays true.
        accept.Click += (_, _) => { completion.TrySetResult(true); window.Close(); };
        exit.Click += (_, _) => { completion.TrySetResult(false); window.Close(); };
        window.Closing += (_, _) =>
        {
            // Iterates over a copy because each reader's Closed handler removes its own entry, and
            // changing the dictionary during enumeration would throw.
            foreach (Window reader in readers.Values.ToArray()) reader.Close();
            readers.Clear();
            // Covers closing from the title bar or system menu, which completes the task with
            // false if no button was clicked first.
            completion.TrySetResult(false);
        };

        StackPanel panel = new() { Spacing = 18, Children = {
            new StackPanel { Spacing = 8, Children = {
                new Border { Background = new Media.SolidColorBrush(Media.Color.Parse("#FFF4CE")), CornerRadius = new CornerRadius(4), Padding = new Thickness(8,3), HorizontalAlignment = HorizontalAlignment.Left, Child = new TextBlock { Text = revision
                    ? text["Legal_RevisionEyebrow"].Value
                    : text["Legal_Eyebrow"].Value, FontSize=11, FontWeight=Media.FontWeight.SemiBold, Foreground=new Media.SolidColorBrush(Media.Color.Parse("#8A5700")), LetterSpacing=1.2 } },
                new TextBlock { Text = revision ? text["Legal_RevisionHeading"].Value : text["Legal_Heading"].Value, FontSize = 24, FontWeight = Media.FontWeight.SemiBold },
                new TextBlock { Text = revision ? text["Legal_RevisionLead"].Value : text["Legal_Audience"].Value, TextWrapping = Media.TextWrapping.Wrap, MaxWidth = 670, Opacity = 0.82 }
            } },
            new Border { BorderBrush = new Media.SolidColorBrush(Media.Color.Parse("#C8C8C8")), BorderThickness = new Thickness(1,0,0,0), Padding = new Thickness(14,2,0,2), Child = new TextBlock { Text = text["Legal_Safety"].Value, TextWrapping = Media.TextWrapping.Wrap, Opacity=.88 } },
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { terms_view, privacy_view } },
            new StackPanel { Spacing = 12, Children = { terms, privacy } }
        } };
        // Policy revisions list the changed versions of each document.
        if (revision)
        {
            StackPanel changes = new() { Spacing = 12 };
            foreach (LegalDocumentUpdate update in updates)
            {
                // Any slug other than "terms" is labelled and described as the privacy document.
                bool isTerms = update.Slug == "terms";
                changes.Children.Add(new StackPanel { Spacing = 3, Children = {
                    new TextBlock { Text = text["Legal_RevisionVersions", isTerms ? text["Legal_TermsTitle"].Value : text["Legal_PrivacyTitle"].Value, update.AcceptedVersion, update.CurrentVersion].Value, FontWeight = Media.FontWeight.SemiBold, TextWrapping = Media.TextWrapping.Wrap },
                    new TextBlock { Text = isTerms ? text["Legal_TermsChange"].Value : text["Legal_PrivacyChange"].Value, Opacity = .88, TextWrapping = Media.TextWrapping.Wrap }
                } });
            }
            // Index 1 places the changes box directly after the heading block and above the safety
            // note.
            panel.Children.Insert(1, new Border
            {
                BorderBrush = new Media.SolidColorBrush(Media.Color.Parse("#C8C8C8")),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14, 12), Child = changes
            });
        }
        // This insert also goes to index 1 and runs after the revision insert, so when both apply
        // the draft notice sits above the changes box.
        if (!options.IsConfigured) panel.Children.Insert(1, new Border
        {
            Background = new Media.SolidColorBrush(Media.Color.Parse("#FDE7E9")),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 9),
            Child = new TextBlock { Text = text["Legal_DraftBuild"].Value, Foreground = new Media.SolidColorBrush(Media.Color.Parse("#8E1B1B")), TextWrapping = Media.TextWrapping.Wrap }
        });
        StackPanel footer = new()
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right, Children = { exit, accept }
        };
        // The star row lets the scrolling body take the remaining height, while the Auto footer
        // row keeps the Exit and Accept buttons visible at any window size.
        Grid content = new() { RowDefinitions = new RowDefinitions("*,Auto"), Margin = new Thickness(28) };
        ScrollViewer body = new() { VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = panel };
        Grid.SetRow(body, 0);
        Grid.SetRow(footer, 1);
        footer.Margin = new Thickness(0, 22, 0, 0);
        content.Children.Add(body);
        content.Children.Add(footer);
        window.Content = content;
        WindowsCaptionColor.Follow(window);
        // The window is shown non-modally, so the method returns the pending task at once.
        window.Show();
        window.Activate();
        return completion.Task;
    }

    /// <summary>
    /// Wraps checkbox labels at 640 pixels so that long consent sentences break inside the 760-wide
    /// window instead of stretching it.
    /// </summary>
    private static TextBlock Wrapped(string text) => new()
    {
        Text = text, TextWrapping = Media.TextWrapping.Wrap, MaxWidth = 640
    };

    /// <summary>Opens legal text inside the native consent flow. A document that is already open
    /// is brought to the front instead of being opened twice.</summary>
    private static void ShowDocument(
        Window owner, Dictionary<string, Window> readers, string title,
        string slug, DesktopLegalOptions options,
        IStringLocalizer<Resources.ShellStrings> shellText, IStringLocalizer<BuildStrings> legalText)
    {
        // A second click on the same read button focuses the existing reader instead of creating
        // another one.
        if (readers.TryGetValue(slug, out Window? existing))
        {
            existing.Activate();
            return;
        }
        // Loads the document for the current UI culture name and passes it through the options
        // before display.
        string document = options.ApplyTo(DesktopLegalDocuments.LoadPlainText(
            slug, System.Globalization.CultureInfo.CurrentUICulture.Name,
            legalText));
        // A read-only multi-line TextBox lets the user scroll, select and copy the text but not
        // edit it.
        TextBox text = new()
        {
            Text = document, IsReadOnly = true, AcceptsReturn = true,
            TextWrapping = Media.TextWrapping.Wrap,
            FontFamily = Media.FontFamily.Default, Padding = new Thickness(18)
        };
        ScrollViewer.SetVerticalScrollBarVisibility(text, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        Window window = new()
        {
            Title = shellText["Legal_DocumentWindowTitle", title].Value,
            Width = 760, Height = 720, MinWidth = 560, MinHeight = 420,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = text,
            Icon = BrandIcon.TryLoad()
        };
        // Removing the entry on close lets a later click open a fresh reader, and it keeps the
        // dialog's cleanup loop from closing a window twice.
        window.Closed += (_, _) => readers.Remove(slug);
        readers[slug] = window;
        WindowsCaptionColor.Follow(window);
        // Passing the owner ties the reader to the consent window, and CenterOwner positions it
        // over the dialog.
        window.Show(owner);
        window.Activate();
    }
}
