/*
 * Renders a settings card with rows for the light logo, the dark logo, the window icon and a name
 * field, and turns file picks, remove clicks and name edits into writes on the injected branding
 * service, reporting each outcome to the action feed. Every write first passes Admitted, which
 * refuses while the mutation boundary gives a block reason or another write from this component is
 * in flight. The shared _busy flag is set for the length of each write and cleared in finally.
 * Both services' Changed events are hooked on initialization and trigger a re-render, so Dispose
 * must unhook the same handler. A chosen picture is staged in a fresh temporary folder, handed to
 * the service by path, and the folder is deleted afterwards whatever the outcome.
 */
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Hosting;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Branding;

/// <summary>The logo for light and dark themes and the window icon – each with its own file choice – plus the name.</summary>
public class BrandingSection : ComponentBase, IDisposable
{
    [Inject] private IStringLocalizer<SettingsStrings> L { get; set; } = null!;
    [Inject] private IStringLocalizer<LogicStrings> PictureText { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedStrings> Vocabulary { get; set; } = null!;
    [Inject] private IStationBrandingService Branding { get; set; } = null!;
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = null!;
    [Inject] private IActionFeed Feed { get; set; } = null!;

    /// <summary>
    /// True while a write is awaiting the service. Admitted, RemoveBlockReason, Verbs and the name
    /// field's Disabled flag all read it, so a second action cannot start alongside the first.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Non-null while the station refuses changes. The text becomes the controls' tooltip and is
    /// reported to the feed when a write is attempted anyway.
    /// </summary>
    private string? BlockReason => StationMutations.MutationBlockReason;

    /// <summary>
    /// Gives the reason the remove button is disabled for one image, checked in this order: station
    /// block, then busy, then no file configured. Null means removal is allowed. For example, with
    /// no block, not busy and no icon file, the icon row gets the nothing-to-remove text.
    /// </summary>
    private string? RemoveBlockReason(BrandingImage image)
    {
        if (BlockReason is { } blocked) return blocked;
        if (_busy) return L[nameof(SettingsStrings.Branding_Busy)];
        return string.IsNullOrEmpty(Branding.Branding.FileOf(image)) ? L[nameof(SettingsStrings.Branding_NothingToRemove)] : null;
    }

    /// <summary>The configured logo's address for a theme, or null when it falls back to the designed mark.</summary>
    private string? LogoAddress(bool dark)
    {
        // UrlOf can also return null, which PictureOn treats the same way and draws the designed
        // mark.
        if (ShellBrand.LogoFor(Branding.Branding, dark) is not { } image) return null;
        return BrandingFiles.UrlOf(Branding, image);
    }

    /// <summary>
    /// Falls back to the default favicon when no icon URL exists, so both icon previews always have
    /// a source.
    /// </summary>
    private string IconAddress => BrandingFiles.UrlOf(Branding, BrandingImage.Icon) ?? "/favicon.svg";

    protected override void OnInitialized()
    {
        // A change from either service re-renders, so the previews, disabled states and tooltips
        // follow the current branding and lock state.
        Branding.Changed += OnChanged;
        StationMutations.Changed += OnChanged;
    }

    /// <summary>
    /// The events may be raised off the renderer's synchronization context, so StateHasChanged is
    /// dispatched through InvokeAsync.
    /// </summary>
    private void OnChanged(object? sender, EventArgs e) => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Removes the handler added in OnInitialized so services that outlive the component stop
    /// calling into it.
    /// </summary>
    public void Dispose()
    {
        Branding.Changed -= OnChanged;
        StationMutations.Changed -= OnChanged;
    }

    private async Task ChooseAsync(BrandingImage image, InputFileChangeEventArgs args)
    {
        var file = args.File;
        // A missing file or a refused admission returns before _busy is set or any folder name is
        // made.
        if (file is null || !Admitted()) return;

        // Each pick gets its own uniquely named folder under the temp path, so the whole folder
        // can be removed afterwards without touching anything else.
        var staging = Path.Combine(Path.GetTempPath(), "fentatia-brand-" + Guid.NewGuid().ToString("N"));
        _busy = true;
        try
        {
            // The size cap is 16L * 1024 * 1024 = 16,777,216 bytes. The long literal keeps the
            // multiplication in 64-bit arithmetic.
            var stagedPath = await BrowserFileStaging.StageImageAsync(file, staging, 16L * 1024 * 1024, PictureText);
            // The staging folder is deleted in finally right after this await, so the service has
            // to be done with the staged file by the time its task completes.
            await Branding.SetImageAsync(image, stagedPath);
            Feed.Report(Chosen(image), false);
        }
        catch (StationReadOnlyException refused)
        {
            Feed.Report(StationLockRefusalText.StationReadOnly(refused, Vocabulary), true);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Feed.Report(L[nameof(SettingsStrings.Branding_PictureNotSaved), ex.Message], true);
        }
        finally
        {
            _busy = false;
            // Any error from the cleanup is swallowed so it cannot replace the outcome already
            // reported.
            try { Directory.Delete(staging, recursive: true); } catch { }
        }

        // Requests a render after _busy is cleared, so the controls come back enabled and the new
        // preview appears.
        await InvokeAsync(StateHasChanged);
    }

    private async Task RemoveAsync(BrandingImage image)
    {
        // Admitted has already reported a station block, so returning is all that is needed here.
        if (!Admitted()) return;

        _busy = true;
        try
        {
            // Only a read-only refusal is caught here. Other exceptions from clearing propagate
            // with _busy still reset by finally.
            await Branding.ClearImageAsync(image);
            Feed.Report(Removed(image), false);
        }
        catch (StationReadOnlyException refused)
        {
            Feed.Report(StationLockRefusalText.StationReadOnly(refused, Vocabulary), true);
        }
        finally { _busy = false; }
    }

    private async Task SetNameAsync(string value)
    {
        if (!Admitted()) return;

        // The stored name is read again after the write and compared with this value. What the
        // service actually stores, not the typed text, decides whether anything is reported.
        var before = Branding.Branding.Name;
        _busy = true;
        try
        {
            await Branding.SetNameAsync(value);

            // Only when the name actually moved: tabbing through an untouched field must not report
            // "saved" for something that was never saved again.
            if (!string.Equals(before, Branding.Branding.Name, StringComparison.Ordinal))
            {
                // A null stored name after the write is reported as cleared, and any other change
                // as saved.
                Feed.Report(Branding.Branding.Name is null
                    ? L[nameof(SettingsStrings.Branding_NameCleared)]
                    : L[nameof(SettingsStrings.Branding_NameSaved)], false);
            }
        }
        catch (StationReadOnlyException refused)
        {
            Feed.Report(StationLockRefusalText.StationReadOnly(refused, Vocabulary), true);
        }
        catch (ArgumentException ex)
        {
            Feed.Report(L[nameof(SettingsStrings.Branding_NameNotSaved), ex.Message], true);
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// One guard instead of the same test repeated at the top of every write. The field is disabled while
    /// a picture or name is being written, so the refusal text is only the belt for a direct call and for a
    /// change that raced the render – neither is expected on the screen.
    /// </summary>
    private bool Admitted()
    {
        // A station block is reported to the feed as an error. A busy refusal falls through to
        // return false without any message.
        if (BlockReason is { } blocked)
        {
            Feed.Report(blocked, true);
            return false;
        }

        return !_busy;
    }

    /// <summary>
    /// Any value other than Logo and DarkLogo, Icon included, gets the icon text. Removed below
    /// follows the same mapping.
    /// </summary>
    private string Chosen(BrandingImage image) => image switch
    {
        BrandingImage.Logo => L[nameof(SettingsStrings.Branding_LogoChosen)],
        BrandingImage.DarkLogo => L[nameof(SettingsStrings.Branding_DarkLogoChosen)],
        _ => L[nameof(SettingsStrings.Branding_IconChosen)],
    };

    private string Removed(BrandingImage image) => image switch
    {
        BrandingImage.Logo => L[nameof(SettingsStrings.Branding_LogoRemoved)],
        BrandingImage.DarkLogo => L[nameof(SettingsStrings.Branding_DarkLogoRemoved)],
        _ => L[nameof(SettingsStrings.Branding_IconRemoved)],
    };

    /// <summary>
    /// Sequence numbers 0 to 54 are fixed per position so Blazor's diff can match frames between
    /// renders. The helper fragments continue from 55, each inside its own fragment.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Card>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<SettingRow>(2);
            card.AddComponentParameter(3, "Label", L[nameof(SettingsStrings.Branding_LogoLabel)].Value);
            card.AddComponentParameter(4, "DescriptionText", L[nameof(SettingsStrings.Branding_LogoDescription)].Value);
            card.AddAttribute(5, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenElement(6, "div");
                row.AddAttribute(7, "class", "set-brand-control");
                // False selects the light-theme plate. The dark row below passes true.
                row.AddContent(8, PictureOn(false));
                row.AddMarkupContent(9, "\n            ");
                row.AddContent(10, Verbs(BrandingImage.Logo));
                row.CloseElement();
            }));
            card.CloseComponent();
            card.AddMarkupContent(11, "\n\n    ");

            card.OpenComponent<SettingRow>(12);
            card.AddComponentParameter(13, "Label", L[nameof(SettingsStrings.Branding_DarkLogoLabel)].Value);
            card.AddComponentParameter(14, "DescriptionText", L[nameof(SettingsStrings.Branding_DarkLogoDescription)].Value);
            card.AddAttribute(15, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenElement(16, "div");
                row.AddAttribute(17, "class", "set-brand-control");
                row.AddContent(18, PictureOn(true));
                row.AddMarkupContent(19, "\n            ");
                row.AddContent(20, Verbs(BrandingImage.DarkLogo));
                row.CloseElement();
            }));
            card.CloseComponent();
            card.AddMarkupContent(21, "\n\n    ");

            card.OpenComponent<SettingRow>(22);
            card.AddComponentParameter(23, "Label", L[nameof(SettingsStrings.Branding_IconLabel)].Value);
            card.AddComponentParameter(24, "DescriptionText", L[nameof(SettingsStrings.Branding_IconDescription)].Value);
            card.AddAttribute(25, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenElement(26, "div");
                row.AddAttribute(27, "class", "set-brand-control");
                // The icon preview shows the same address at two sizes. The plate is aria-hidden,
                // and the value-less alt marks each image as decorative.
                row.OpenElement(28, "div");
                row.AddAttribute(29, "class", "set-brand-plate set-brand-icons");
                row.AddAttribute(30, "aria-hidden", "true");
                row.OpenElement(31, "img");
                row.AddAttribute(32, "class", "set-brand-icon-large");
                row.AddAttribute(33, "src", IconAddress);
                row.AddAttribute(34, "alt");
                row.CloseElement();
                row.AddMarkupContent(35, "\n                ");
                row.OpenElement(36, "img");
                row.AddAttribute(37, "class", "set-brand-icon-small");
                row.AddAttribute(38, "src", IconAddress);
                row.AddAttribute(39, "alt");
                row.CloseElement();
                row.CloseElement();
                row.AddMarkupContent(40, "\n            ");
                row.AddContent(41, Verbs(BrandingImage.Icon));
                row.CloseElement();
            }));
            card.CloseComponent();
            card.AddMarkupContent(42, "\n\n    ");

            card.OpenComponent<SettingRow>(43);
            card.AddComponentParameter(44, "Label", L[nameof(SettingsStrings.Branding_NameLabel)].Value);
            card.AddComponentParameter(45, "DescriptionText", L[nameof(SettingsStrings.Branding_NameDescription)].Value);
            card.AddAttribute(46, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<TextField>(47);
                // A null name is shown as an empty box. The comparison in SetNameAsync still works
                // against the stored null.
                row.AddComponentParameter(48, "Value", Branding.Branding.Name ?? string.Empty);
                row.AddComponentParameter(49, "ValueChanged", EventCallback.Factory.Create<string>(this, SetNameAsync));
                row.AddComponentParameter(50, "CommitOnBlur", true);
                // Caps the field at 40 characters. The service may still reject a value with
                // ArgumentException, which SetNameAsync reports.
                row.AddComponentParameter(51, "MaxLength", (int?)40);
                row.AddComponentParameter(52, "Placeholder", "Fentatia Lab");
                // Uses the same two conditions Admitted checks, so the field is normally locked
                // before a refused write could happen.
                row.AddComponentParameter(53, "Disabled", BlockReason is not null || _busy);
                row.AddComponentParameter(54, "Tooltip", BlockReason);
                row.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private RenderFragment PictureOn(bool dark) => builder =>
    {
        // The address is resolved at render time, so each re-render triggered by Changed picks up
        // the current logo.
        var address = LogoAddress(dark);
        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "set-brand-plate");
        builder.AddAttribute(57, "data-theme", dark ? "dark" : "light");
        builder.AddAttribute(58, "aria-hidden", "true");
        // A configured logo is shown as an image. Otherwise the built-in mark and wordmark are
        // drawn in its place.
        if (address is not null)
        {
            builder.OpenElement(59, "img");
            builder.AddAttribute(60, "class", "set-brand-logo");
            builder.AddAttribute(61, "src", address);
            builder.AddAttribute(62, "alt");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(63, "span");
            builder.AddAttribute(64, "class", "brand-lockup");
            builder.AddMarkupContent(65,
                "<svg class=\"set-brand-mark\" viewBox=\"0 0 100 100\"><path d=\"M69.3,27 A30,30 0 1 0 80,50 L56,50\" fill=\"none\" stroke=\"var(--color-accent)\" stroke-width=\"14\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>\n                    ");
            builder.OpenElement(66, "span");
            builder.AddAttribute(67, "class", "set-brand-wordmark");
            builder.AddContent(68, "Fentatia Lab");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    private RenderFragment Verbs(BrandingImage image) => builder =>
    {
        // The station block text takes priority over the busy text. Null leaves the picker active
        // and shows the choose hint as the label's title.
        var blocked = BlockReason ?? (_busy ? L[nameof(SettingsStrings.Branding_Busy)].Value : null);
        builder.OpenElement(69, "label");
        builder.AddAttribute(70, "class", "ui-btn ui-btn-default set-brand-pick");
        // The file input sits inside the label, so the label carries aria-disabled and the tooltip
        // for the whole pick button.
        builder.AddAttribute(71, "aria-disabled", blocked is null ? "false" : "true");
        builder.AddAttribute(72, "title", blocked ?? L[nameof(SettingsStrings.Branding_ChooseHint)].Value);
        builder.OpenComponent<InputFile>(73);
        builder.AddComponentParameter(74, "class", "set-brand-pick-input");
        // Accept only filters the browser's file dialog. Anything that gets past it is still
        // handled by staging and the service.
        builder.AddComponentParameter(75, "accept", ".png,.jpg,.jpeg");
        builder.AddComponentParameter(76, "Disabled", blocked is not null);
        // The lambda captures image, so each row's picker writes to its own slot.
        builder.AddComponentParameter(77, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, args => ChooseAsync(image, args)));
        builder.CloseComponent();
        builder.AddMarkupContent(78, "\n            ");
        builder.OpenElement(79, "span");
        builder.AddContent(80, L[nameof(SettingsStrings.Branding_Choose)].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(81, "\n        ");
        builder.OpenComponent<Button>(82);
        // Disabled and Tooltip are both derived from RemoveBlockReason, so the button is disabled
        // exactly when a reason is shown.
        builder.AddComponentParameter(83, "Disabled", RemoveBlockReason(image) is not null);
        builder.AddComponentParameter(84, "Tooltip", RemoveBlockReason(image));
        builder.AddComponentParameter(85, "OnClick", EventCallback.Factory.Create(this, () => RemoveAsync(image)));
        builder.AddAttribute(86, "ChildContent", (RenderFragment)(content =>
            content.AddContent(87, L[nameof(SettingsStrings.Branding_Remove)].Value)));
        builder.CloseComponent();
    };
}
