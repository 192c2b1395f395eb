using Lab.Desktop.Application;
using Lab.Desktop.Application.Presentation.Dashboard;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Canvas;

/// <summary>
/// Painel de propriedades de um <b>editor</b> do canvas de telas.
/// </summary>
public partial class EditorPropertyPanel : ComponentBase, IAsyncDisposable, IDisposable
{
    private object? _loadedEditorFor;
    /// <summary>
    /// Null until first asked for; SyncSuggestions drops them again when the catalog or the
    /// screen model changes.
    /// </summary>
    private IReadOnlyList<AddressSuggestion>? _untypedSuggestions;
    private IReadOnlyList<AddressSuggestion>? _writablePoints;
    private IReadOnlyList<AddressSuggestion>? _commandPoints;
    /// <summary>
    /// Null until a process model has been offered to this panel.
    /// </summary>
    private ProcessModel? _modelOffered;
    /// <summary>
    /// Starts closed.
    /// </summary>
    private bool _symbolPickerOpen;

    /// <summary>
    /// Null while no component is being watched.
    /// </summary>
    private ComponentViewModel? _watched;

    /// <summary>
    /// One shared list for every panel instance: every pointer the gauge offers, never reassigned
    /// here.
    /// </summary>
    private static readonly IReadOnlyList<Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.GaugePointer> GaugePointers = Enum.GetValues<Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.GaugePointer>();

    /// <summary>
    /// Each accent or colour revision counter starts at zero and is kept per panel instance,
    /// independently of the others.
    /// </summary>
    private int _gaugeAccentRevision;

    private int _kpiAccentRevision;

    private int _progressAccentRevision;

    private static readonly IReadOnlyList<ButtonAction> ButtonActions = Enum.GetValues<ButtonAction>();

    private int _buttonColorRevision;

    /// <summary>Os graus que o controlo "Rodar" oferece.</summary>
    private static readonly IReadOnlyList<int> RotationDegreeOptions =
        [.. Enumerable.Range(0, 4).Select(quadrant => quadrant * 90)];

    /// <summary>A fila do botão aberta no picker de ícone; nulo com ele fechado.</summary>
    private LedStateRowViewModel? _iconPickerRow;

    /// <summary>O que o picker oferece nesta aceção.</summary>
    private IReadOnlyList<FluentIconGlyph> _iconChoices = [];

    /// <summary>A raiz do picker.</summary>
    private ElementReference _iconPickerRoot;

    /// <summary>
    /// Starts false, so nothing counts as watched until it is set.
    /// </summary>
    private bool _iconPickerWatching;

    /// <summary>A fila que este painel está a vigiar; nulo enquanto não houver nenhuma.</summary>
    private LedStateRowViewModel? _watchedPickerRow;

    /// <summary>A referência .NET entregue ao JavaScript.</summary>
    private DotNetObjectReference<EditorPropertyPanel>? _iconPickerSelf;
}
