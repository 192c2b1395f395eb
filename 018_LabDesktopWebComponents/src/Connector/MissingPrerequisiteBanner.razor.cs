/*
 * Shows a caution banner explaining that a prerequisite is missing and how to install it, with
 * nearly all text looked up from resources. Resource keys are built from `Prerequisite.Kind` and a
 * part name, so each prerequisite kind supplies its own set of strings. An optional finding adds a
 * formatted line at the top and, at the bottom, either the list of items found instead or a
 * none-found line. Download links keep their href but cancel the default navigation and open the
 * address through a JS interop call.
 */
using System;
using System.Threading.Tasks;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// The actionable first-run finding: the prerequisite that is not on the machine, what
/// refuses without it, a link to the vendor's installer, and exactly what to expect
/// when it lands.
///
/// <para>
/// The download links go through the system browser via <c>fentatiaSettings.openUrl</c>.
/// </para>
/// </summary>
public class MissingPrerequisiteBanner : ComponentBase
{
    /// <summary>
    /// `Kind` picks every resource key. `DownloadUrl` is always shown as the first step, and
    /// `OtherDownloadUrl` adds a second step only when it is non-null.
    /// </summary>
    [Parameter, EditorRequired] public DriverPrerequisite Prerequisite { get; set; } = default!;
    /// <summary>
    /// This switches the "what refuses without it" line between the per-device wording and the
    /// driver wording.
    /// </summary>
    [Parameter] public bool ForDriver { get; set; }

    /// <summary>
    /// What was found instead of the prerequisite. Null when there is no finding.
    /// </summary>
    [Parameter] public DevicePrerequisiteFinding? Finding { get; set; }

    [Inject] private IStringLocalizer<Resources.ConnectorStrings> L { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Banner>(0);
        builder.AddComponentParameter(1, "Severity", Banner.BannerSeverity.Caution);
        builder.AddComponentParameter(2, "Title", Part("Title"));
        builder.AddComponentParameter(3, "Class", "cn-prerequisite");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(child =>
        {
            if (Finding is { } finding)
            {
                child.OpenElement(5, "span");
                child.AddAttribute(6, "class", "cn-prerequisite-finding");
                // The key comes from the finding's case. For a Kind of K and a case of C, the
                // lookup is "Prerequisite_K_C", formatted with `finding.Subject` as its argument.
                child.AddContent(7, (string)L[Key(finding.Case), finding.Subject]);
                child.CloseElement();
            }

            child.OpenElement(8, "span");
            child.AddAttribute(9, "class", "cn-prerequisite-what");
            child.AddContent(10, Part("What"));
            child.AddContent(11, " ");
            child.AddContent(12, OfflineLine);
            child.CloseElement();
            child.AddMarkupContent(13, "\r\n    ");

            child.OpenElement(14, "ol");
            child.AddAttribute(15, "class", "cn-prerequisite-steps");
            child.OpenElement(16, "li");
            child.AddContent(17, Part("Download"));
            child.AddMarkupContent(18, "\r\n            ");
            child.OpenElement(19, "a");
            child.AddAttribute(20, "class", "ui-link cn-prerequisite-link");
            // The href keeps the address visible and the element a real link. The prevent-default
            // flag stops the page itself from navigating, so only `OpenAsync` acts on the click.
            child.AddAttribute(21, "href", Prerequisite.DownloadUrl);
            child.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAsync(Prerequisite.DownloadUrl)));
            child.AddEventPreventDefaultAttribute(23, "onclick", true);
            child.AddContent(24, Prerequisite.DownloadUrl);
            child.CloseElement();
            child.CloseElement();

            // Copying the value to a local lets the click lambda open the same address that was
            // rendered.
            var otherUrl = Prerequisite.OtherDownloadUrl;
            if (otherUrl is not null)
            {
                child.OpenElement(25, "li");
                child.AddContent(26, Part("DownloadOther"));
                child.AddMarkupContent(27, "\r\n                ");
                child.OpenElement(28, "a");
                child.AddAttribute(29, "class", "ui-link cn-prerequisite-link");
                child.AddAttribute(30, "href", otherUrl);
                child.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAsync(otherUrl)));
                child.AddEventPreventDefaultAttribute(32, "onclick", true);
                child.AddContent(33, otherUrl);
                child.CloseElement();
                child.CloseElement();
            }

            child.OpenElement(34, "li");
            child.AddContent(35, Part("File"));
            child.CloseElement();
            child.AddMarkupContent(36, "\r\n        ");
            child.OpenElement(37, "li");
            child.AddContent(38, Part("Install"));
            child.CloseElement();

            // The pitfall step is drawn only for kinds whose resource has non-blank text.
            var pitfall = OptionalPart("Pitfall");
            if (pitfall is not null)
            {
                child.OpenElement(39, "li");
                child.AddContent(40, pitfall);
                child.CloseElement();
            }
            child.CloseElement();
            child.AddMarkupContent(41, "\r\n    ");

            child.OpenElement(42, "span");
            child.AddAttribute(43, "class", "cn-prerequisite-after");
            child.AddContent(44, Part("After"));
            child.CloseElement();

            // This pattern matches only a finding with a non-null, non-empty Present list. A
            // finding with a null or empty list falls to the PresentNone line, and no finding
            // shows neither.
            if (Finding is { Present: { Count: > 0 } present })
            {
                child.OpenElement(45, "div");
                child.AddAttribute(46, "class", "cn-prerequisite-present");
                child.AddContent(47, Part("Present"));
                child.AddMarkupContent(48, "\r\n            ");
                child.OpenElement(49, "ul");
                // Every item reuses sequence numbers 50–52, so the diff matches list items by
                // position.
                foreach (var item in present)
                {
                    child.OpenElement(50, "li");
                    child.AddAttribute(51, "class", "mono");
                    child.AddContent(52, item);
                    child.CloseElement();
                }
                child.CloseElement();
                child.CloseElement();
            }
            else if (Finding is not null)
            {
                child.OpenElement(53, "span");
                child.AddAttribute(54, "class", "cn-prerequisite-present");
                child.AddContent(55, Part("PresentNone"));
                child.CloseElement();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>What the app needs: every device's connection, or this device's driver.</summary>
    private string OfflineLine => ForDriver
        ? OptionalPart("DriverOffline") ?? L["Prerequisite_DriverOffline"].Value
        : L["Prerequisite_DeviceOffline"].Value;

    /// <summary>
    /// Unlike OptionalPart, this returns whatever the localizer gives even when the resource is
    /// missing. With the standard localizers that is the key text itself.
    /// </summary>
    private string Part(string part) => L[Key(part)];

    /// <summary>
    /// A part that only some prerequisites have. Null when the string is not found or
    /// is blank.
    /// </summary>
    private string? OptionalPart(string part)
    {
        // A blank value is treated the same as a missing one, so a resource file can turn a part
        // off by leaving it empty.
        var localized = L[Key(part)];
        return localized is null || localized.ResourceNotFound || string.IsNullOrWhiteSpace(localized.Value)
            ? null
            : localized.Value;
    }

    /// <summary>
    /// The key uses Kind's string form; for example, part "Title" with Kind K gives
    /// "Prerequisite_K_Title".
    /// </summary>
    private string Key(string part) => $"Prerequisite_{Prerequisite.Kind}_{part}";

    /// <summary>
    /// This calls the JS function `fentatiaSettings.openUrl` with the address, wrapped in
    /// `InteropGuard.OptionalAsync`, and returns its task to the click callback.
    /// </summary>
    private Task OpenAsync(string url) => InteropGuard.OptionalAsync(
        () => JS.InvokeVoidAsync("fentatiaSettings.openUrl", url).AsTask());
}
