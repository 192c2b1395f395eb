using Microsoft.AspNetCore.Components;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// One summary line per sentence — the same D-055 node-summary convention
/// as `ConnectorErrorMark`, but for a node whose `ErrorSummary` is more than
/// one sentence deep. Each sentence gets its own mark and text, on its own
/// line, instead of running together as one free-text string.
/// </summary>
public class ConnectorErrorSummaryLines : ComponentBase
{
    /// <summary>The node summary's sentences, one line each.</summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<string> Sentences { get; set; } = Array.Empty<string>();

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // An empty list renders nothing; each sentence, duplicates included, gets its own line.
        foreach (var sentence in Sentences)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "cn-error-summary");
            // The mark carries the sentence as its title too, so a blank sentence shows its span
            // with no mark beside it.
            __builder.OpenComponent<ConnectorErrorMark>(2);
            __builder.AddComponentParameter(3, "Text", sentence);
            __builder.CloseComponent();
            __builder.AddMarkupContent(4, "\r\n        ");
            __builder.OpenElement(5, "span");
            __builder.AddContent(6, sentence);
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
