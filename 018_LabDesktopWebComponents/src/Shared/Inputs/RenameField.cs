namespace Lab.Desktop.Web.Components.Shared.Inputs;

using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

/// <summary>
/// A name field whose edit is a rename: while the operator types, the owner previews what the new
/// name would touch (an older preview is abandoned for the newer text) and the field says how
/// many references follow; leaving the field or pressing Enter hands a changed name to the owner
/// to commit.
/// </summary>
public class RenameField : ComponentBase, IDisposable
{
    [Inject] private IStringLocalizer<SharedStrings> L { get; set; } = default!;
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.SharedStrings> Vocabulary { get; set; } = default!;

    [Parameter] public string Value { get; set; } = string.Empty;
    [Parameter] public Func<string, CancellationToken, Task<ConfigurationRenamePreview>>? PreviewAsync { get; set; }
    [Parameter] public Func<string, Task>? CommitAsync { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public bool AutoFocus { get; set; }
    /// <summary>The field's accessible name where no label names it.</summary>
    [Parameter] public string? Legend { get; set; }

    private CancellationTokenSource? _preview;
    private ConfigurationRenamePreview? _shown;
    private string _previewed = string.Empty;
    // Why the last commit was refused; shown below the field until the next entry.
    private string? _refusal;

    protected override void OnParametersSet()
    {
        // A name the owner now holds needs no preview of a rename to itself.
        if (_previewed == Value) _shown = null;
    }

    private async Task OnInput(string text)
    {
        _preview?.Cancel();
        _preview?.Dispose();
        _preview = null;
        _previewed = text;
        _refusal = null;
        if (PreviewAsync is null || string.IsNullOrWhiteSpace(text) || text == Value)
        {
            _shown = null;
            return;
        }

        var preview = _preview = new CancellationTokenSource();
        try
        {
            var answer = await PreviewAsync(text, preview.Token);
            if (!preview.IsCancellationRequested) _shown = answer;
        }
        catch (OperationCanceledException) when (preview.IsCancellationRequested)
        {
        }
    }

    private async Task OnCommit(string text)
    {
        _preview?.Cancel();
        _shown = null;
        _refusal = null;
        if (CommitAsync is null || text == Value) return;
        try
        {
            await CommitAsync(text);
        }
        catch (ConfigurationNameException caught)
        {
            _refusal = ConfigurationNameRefusalText.For(caught.Refusal, Vocabulary);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-rename-field");
        builder.OpenComponent<TextField>(2);
        builder.AddComponentParameter(3, nameof(TextField.Value), Value);
        builder.AddComponentParameter(4, nameof(TextField.InputChanged), EventCallback.Factory.Create<string>(this, OnInput));
        builder.AddComponentParameter(5, nameof(TextField.ValueChanged), EventCallback.Factory.Create<string>(this, OnCommit));
        builder.AddComponentParameter(6, nameof(TextField.CommitOnBlur), true);
        builder.AddComponentParameter(7, nameof(TextField.Disabled), Disabled);
        builder.AddComponentParameter(8, nameof(TextField.AutoFocus), AutoFocus);
        builder.AddComponentParameter(9, nameof(TextField.AriaLabel), Legend);
        builder.CloseComponent();
        if (_shown is { ReferenceCount: > 0 } shown)
        {
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "field-description");
            builder.AddContent(12, L["Rename_Follows", shown.ReferenceCount].Value);
            builder.CloseElement();
        }
        if (_refusal is not null)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "ui-note-caution");
            builder.AddAttribute(15, "role", "alert");
            builder.AddContent(16, _refusal);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    public void Dispose()
    {
        _preview?.Cancel();
        _preview?.Dispose();
    }
}
