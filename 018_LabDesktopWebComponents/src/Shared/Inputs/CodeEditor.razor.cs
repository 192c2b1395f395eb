using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Shared.Inputs;

/// <summary>The script box of the web client.
/// <para>The browser editor is wired over a plain string bound with <c>@bind-Value</c>, and the
/// text is handed back to the owner on every change. Until the editor is up, or when it fails to
/// load, a plain text area stands in for it.</para></summary>
public class CodeEditor : ComponentBase, IAsyncDisposable
{
    private ElementReference _el;
    private DotNetObjectReference<CodeEditor>? _ref;
    private EventHandler? _themeHandler;
    private bool _inited;
    /// <summary>
    /// Bumped on every text push to the editor; a change the editor reports with another number was
    /// made against text that has since been replaced, and OnTextChanged drops it.
    /// </summary>
    private int _docVersion;
    private bool _pushedReadOnly;
    private readonly string _id = "cm-" + Guid.NewGuid().ToString("N");
    private readonly InteropGuard _interop = new InteropGuard(LogSource.Web, "Web code editor");
    /// <summary>
    /// The last text both sides agree on; an incoming Value equal to it needs no push, so the
    /// editor's own edits are not echoed back to it.
    /// </summary>
    private string _lastPushed = string.Empty;

    [Inject]
    private IRenderedTheme Theme { get; set; } = null!;

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    [Parameter]
    public string Value { get; set; } = string.Empty;

    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    [Parameter]
    public int MinHeightPx { get; set; } = 56;

    /// <summary>The name this box puts to a screenreader, passed to both the fallback text area and
    /// the editor.</summary>
    [Parameter]
    public string AriaLabel { get; set; } = null!;

    /// <summary>The words offered while the operator types. Given, the client asks it about the
    /// text before the caret; absent, no words are offered.</summary>
    [Parameter]
    public Func<string, IReadOnlyList<string>> CompletionSource { get; set; } = null!;

    [Parameter]
    public bool ReadOnly { get; set; }

    [CascadingParameter(Name = "EngineeringReadOnlySurface.HoldsEdits")]
    public bool HeldBySurface { get; set; }

    private bool IsReadOnly => ReadOnly || HeldBySurface;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_inited)
        {
            builder.OpenElement(0, "textarea");
            builder.AddAttribute(1, "class", "ui-codeeditor");
            builder.AddAttribute(2, "style", $"min-height:{MinHeightPx}px; width:100%; resize:vertical; font-family:Consolas, monospace;");
            builder.AddAttribute(3, "spellcheck", "false");
            builder.AddAttribute(4, "autocomplete", "off");
            builder.AddAttribute(5, "aria-label", AriaLabel);
            builder.AddAttribute(6, "readonly", IsReadOnly);
            builder.AddAttribute(7, "value", Value);
            builder.AddAttribute(8, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFallbackInput));
            builder.CloseElement();
        }
        // The host div is always rendered, even before init, so _el exists for the first-render
        // init call.
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", _inited ? "ui-codeeditor" : null);
        builder.AddAttribute(11, "id", _id);
        builder.AddElementReferenceCapture(12, element => _el = element);
        builder.CloseElement();
    }

    /// <summary>Answers the editor's completion request for the text before the caret; with no
    /// source, or no answer, the list is empty.</summary>
    [JSInvokable]
    public string[] CompletionsFor(string prefix) =>
        CompletionSource?.Invoke(prefix ?? string.Empty)?.ToArray() ?? [];

    protected override void OnInitialized()
    {
        // Theme events can arrive off the renderer's context; InvokeAsync brings the repaint back
        // onto it.
        Theme.Changed += _themeHandler = (_, _) => _ = InvokeAsync(RepaintAsync);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _ref = DotNetObjectReference.Create(this);
            // Captured before the await so a later Value can be compared against what init
            // actually received.
            var pushed = Value ?? string.Empty;
            _lastPushed = pushed;
            _pushedReadOnly = IsReadOnly;
            _inited = await _interop.WiringAsync(
                "fentatiaCodeEditor.init", "the script box stays a plain area with no highlighting, completion or history",
                () => JS.InvokeVoidAsync("fentatiaCodeEditor.init", _el, _ref, pushed, MinHeightPx, false, _docVersion,
                        _pushedReadOnly, AriaLabel).AsTask());
            if (_inited)
            {
                await Theme.SyncAsync();
                // The text the operator typed while the engine was starting still has to own the box
                // when it comes up.
                if ((Value ?? string.Empty) != pushed)
                {
                    _lastPushed = Value ?? string.Empty;
                    _docVersion++;
                    await _interop.WiringAsync(
                        "fentatiaCodeEditor.setText", "the box keeps the text typed before the engine came up",
                        () => JS.InvokeVoidAsync("fentatiaCodeEditor.setText", _el, _lastPushed, _docVersion).AsTask());
                }
                // Rerenders without the text area and with the class on the host div now that the
                // editor owns it.
                StateHasChanged();
            }
        }
        else if (_inited && (Value ?? string.Empty) != _lastPushed)
        {
            // The binding changed from outside — the box is handed the fresh text.
            _lastPushed = Value ?? string.Empty;
            _docVersion++;
            await _interop.WiringAsync(
                "fentatiaCodeEditor.setText", "the box keeps the text of the selection before this one",
                () => JS.InvokeVoidAsync("fentatiaCodeEditor.setText", _el, _lastPushed, _docVersion).AsTask());
        }
        // Runs after both branches above so a lock change in the same render is still pushed, and
        // only when it differs from what the editor last got.
        if (_inited && IsReadOnly != _pushedReadOnly)
        {
            _pushedReadOnly = IsReadOnly;
            await _interop.WiringAsync(
                "fentatiaCodeEditor.setReadOnly", "the box keeps taking or refusing edits as it did before the role or lock changed",
                () => JS.InvokeVoidAsync("fentatiaCodeEditor.setReadOnly", _el, _pushedReadOnly).AsTask());
        }
    }

    /// <summary>One JSInvokable method for every change the editor reports; a change made against an
    /// older text, or while the box is read-only, is ignored.</summary>
    [JSInvokable]
    public async Task OnTextChanged(string text, int version)
    {
        // A stale version means the editor had not yet seen the latest setText, so accepting its
        // text would undo that push.
        if (version != _docVersion || IsReadOnly)
        {
            return;
        }
        _lastPushed = text ?? string.Empty;
        // Set locally as well so the next render compares equal to _lastPushed even before the
        // owner rebinds.
        Value = _lastPushed;
        await ValueChanged.InvokeAsync(_lastPushed);
    }

    /// <summary>The input of the plain text area that stands in while the editor is not up. Writes
    /// are refused while the box is read-only.</summary>
    private async Task OnFallbackInput(ChangeEventArgs e)
    {
        if (IsReadOnly)
        {
            return;
        }
        _lastPushed = e.Value?.ToString() ?? string.Empty;
        Value = _lastPushed;
        await ValueChanged.InvokeAsync(_lastPushed);
    }

    /// <summary>Writes the token at the caret of the editor; without the editor it is appended to
    /// the end of the text.</summary>
    public async Task InsertAtCursorAsync(string token)
    {
        if (IsReadOnly)
        {
            return;
        }
        if (!_inited)
        {
            // With no editor there is no caret, so the token goes at the end; an empty or null
            // Value yields just the token.
            _lastPushed = string.IsNullOrEmpty(Value) ? token : Value + token;
            Value = _lastPushed;
            await ValueChanged.InvokeAsync(_lastPushed);
            return;
        }
        await _interop.WiringAsync(
            "fentatiaCodeEditor.insertAtCursor", "the picked address is not written at the caret",
            () => JS.InvokeVoidAsync("fentatiaCodeEditor.insertAtCursor", _el, token).AsTask());
    }

    /// <summary>A theme changed while the box is on screen repaints the editor.</summary>
    private Task RepaintAsync() => _inited
        ? _interop.WiringAsync(
            "fentatiaCodeEditor.repaint", "the code stays in the colours of the previous theme",
            () => JS.InvokeVoidAsync("fentatiaCodeEditor.repaint", _el).AsTask())
        : Task.CompletedTask;

    public async ValueTask DisposeAsync()
    {
        // Unhooked first so no repaint is queued against an editor being disposed.
        if (_themeHandler != null)
        {
            Theme.Changed -= _themeHandler;
            _themeHandler = null;
        }
        if (_inited)
        {
            await _interop.WiringAsync(
                "fentatiaCodeEditor.dispose", "the editor instance and its listeners stay behind in the browser",
                () => JS.InvokeVoidAsync("fentatiaCodeEditor.dispose", _el).AsTask());
        }
        // Released after the browser dispose so the editor cannot call back into a released
        // reference while tearing down.
        _ref?.Dispose();
    }
}
