using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Services.Logic;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using AlarmBannerPresentation = Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.AlarmBannerPresentation;
using ChartWindowMode = Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.ChartWindowMode;
using KpiMiniChart = Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.KpiMiniChart;
using LedPresentation = Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.LedPresentation;
using NamedColor = Lab.Desktop.Application.Services.Logic.NamedColor;
using Option = Lab.Desktop.Application.Presentation.Process.IdOption;
using ProgressOrientation = Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.ProgressOrientation;
using ProgressPresentation = Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.ProgressPresentation;
using SampleRetentionMode = Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.SampleRetentionMode;
using SelectorPresentation = Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.SelectorPresentation;

namespace Lab.Desktop.Web.Components.Canvas;

/// <summary>
/// The selected control's editable properties.
/// </summary>
public partial class EditorPropertyPanel : ComponentBase, IAsyncDisposable, IDisposable
{
    /// <summary>Logic points that can be browsed for binding.</summary>
    private IReadOnlyList<LogicBrowseNode> _points = Array.Empty<LogicBrowseNode>();

    /// <summary>Address suggestions, cached by data type.</summary>
    private readonly Dictionary<ApplicationDataType, IReadOnlyList<AddressSuggestion>> _suggestions = new();

    /// <summary>Constant values as typed, by key.</summary>
    private readonly Dictionary<string, string> _constantDrafts = new();

    /// <summary>Errors for typed constants, by key.</summary>
    private readonly Dictionary<string, string> _constantErrors = new();

    /// <summary>Revision counters for each chart series row's ink.</summary>
    private readonly Dictionary<ChartSeriesRowViewModel, int> _seriesInkRevisions = new();

    /// <summary>Text in the icon picker's search box.</summary>
    private string _iconSearch = string.Empty;

    /// <summary>Identifies the icon picker's watch registration.</summary>
    private readonly string _iconPickerWatchToken = $"led-icon-{Guid.NewGuid():N}";

    /// <summary>Guards the component's script interop calls.</summary>
    private readonly InteropGuard _interop = new(LogSource.Web, "Web canvas");
}
