using System.Threading;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// A content-copy glyph button for a Device card's fixed identification value
/// (D-211), shown alongside the value. Clicking copies `Value` to the
/// clipboard via the `fentatiaClipboard` interop, then flashes a brief inline
/// status beside the button — `Copied` on success, `CopyRefused` on a caught
/// failure. The caught failure state is flash-only; it is never persisted,
/// retried on a timer, or given a retry affordance — pressing the button
/// again is the retry.
/// </summary>
public class CopyValueButton : ComponentBase, IDisposable
{
    private static readonly string CopyGlyph = char.ConvertFromUtf32(0xe5d3);

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IStringLocalizer<ConnectorStrings> L { get; set; } = null!;

    /// <summary>The value copied to the clipboard.</summary>
    [Parameter, EditorRequired] public string Value { get; set; } = string.Empty;

    /// <summary>
    /// Describes the value for the button's tooltip/aria-label (`Copy {0}` in
    /// the resource, `{0}` being this).
    /// </summary>
    [Parameter, EditorRequired] public string Label { get; set; } = string.Empty;

    /// <summary>
    /// `null` = no flash shown; `true` = the last Copy succeeded; `false` =
    /// it was refused. Cleared once the flash window elapses.
    /// </summary>
    private bool? _outcome;
    private CancellationTokenSource? _flash;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<IconButton>(0);
        __builder.AddComponentParameter(1, "Glyph", CopyGlyph);
        __builder.AddComponentParameter(2, "Tooltip", L["EquipmentSetting_Copy", Label].Value);
        __builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create(this, CopyAsync));
        __builder.CloseComponent();
        if (_outcome is { } outcome)
        {
            __builder.OpenElement(4, "span");
            __builder.AddAttribute(5, "class", "cn-equipment-fact-copied");
            __builder.AddAttribute(6, "role", "status");
            __builder.AddContent(7, outcome ? L["EquipmentSetting_Copied"].Value : L["EquipmentSetting_CopyRefused"].Value);
            __builder.CloseElement();
        }
    }

    private async Task CopyAsync()
    {
        var copied = false;
        // Captured before the await so a Value change mid-copy cannot alter what was copied.
        var value = Value;
        // A failed or unavailable interop leaves copied false, which shows the refused flash
        // rather than throwing.
        await InteropGuard.OptionalAsync(async () => { copied = await JS.InvokeAsync<bool>("fentatiaClipboard.copy", value); });
        // A newer click cancels the older delay, so the earlier flash cannot clear this one's
        // outcome early.
        _flash?.Cancel();
        _flash?.Dispose();
        // Kept in a local so the delay below waits on its own token even after _flash is replaced.
        var flash = _flash = new CancellationTokenSource();
        _outcome = copied;
        StateHasChanged();
        try
        {
            // Two seconds of flash; cancellation by a later click or by Dispose ends here silently
            // without touching _outcome.
            await Task.Delay(TimeSpan.FromSeconds(2), flash.Token);
            _outcome = null;
            StateHasChanged();
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void Dispose()
    {
        // Cancelling stops a pending delay from calling StateHasChanged on a disposed component.
        _flash?.Cancel();
        _flash?.Dispose();
    }
}
