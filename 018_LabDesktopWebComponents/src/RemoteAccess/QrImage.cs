using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.RemoteAccess;

/// <summary>A QR code's PNG (as <see cref="StationQrCode"/> makes it) drawn as an image; nothing while there is none.</summary>
public class QrImage : ComponentBase
{
    [Parameter] public byte[]? Png { get; set; }
    [Parameter] public string? Alt { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Png is null) return;
        builder.OpenElement(0, "img");
        builder.AddAttribute(1, "src", "data:image/png;base64," + Convert.ToBase64String(Png));
        builder.AddAttribute(2, "alt", Alt);
        builder.CloseElement();
    }
}
