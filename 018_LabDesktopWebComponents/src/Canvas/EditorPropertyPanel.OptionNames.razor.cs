using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Canvas;

public partial class EditorPropertyPanel : ComponentBase, IAsyncDisposable, IDisposable
{
  private string ProgressPresentationName(
    ProgressPresentation presentation
  ) =>
    presentation switch
    {
      ProgressPresentation.Segmented => L["Prop_ProgressSegments"],
      ProgressPresentation.Range => L["Prop_ProgressRange"],
      _ => L["Prop_ProgressBar"],
    };

  private string ProgressOrientationName(ProgressOrientation orientation) =>
    orientation == ProgressOrientation.Vertical
      ? L["Prop_ProgressUp"]
      : L["Prop_ProgressAcross"];

  private void SetProgressAccent(
    ProgressComponentViewModel progress,
    string text,
    bool dark
  )
  {
    // When the store does not keep the typed text, the revision changes so
    // the refreshed input shows the colour the store holds.
    if (dark)
    {
      progress.AccentColorDark = text;
    }
    else
    {
      progress.AccentColorLight = text;
    }
    // The store may normalise or reject the text. The case-insensitive comparison treats "#ff0000"
    // and "#FF0000" as kept, and bumps the revision only when the stored value really differs.
    if (
      !string.Equals(
        dark ? progress.AccentColorDark : progress.AccentColorLight,
        text,
        StringComparison.OrdinalIgnoreCase
      )
    )
    {
      _progressAccentRevision++;
    }
  }

  private string LabelInkSourceName(LabelInkSource source) =>
    source == LabelInkSource.Color
      ? L["Prop_LabelInkColor"]
      : L["Prop_LabelInkInterface"];

  private string SelectorPresentationName(
    SelectorPresentation presentation
  ) =>
    presentation == SelectorPresentation.List
      ? L["Prop_SelectorList"]
      : L["Prop_SelectorKeys"];

  private string LedPresentationName(LedPresentation presentation) =>
    presentation == LedPresentation.Label
      ? L["Prop_LedWritten"]
      : L["Prop_LedLamp"];

  /// Translates a saved lamp colour token for display; a token without a
  /// translation is shown as it was saved.
  private string LedColorName(string code) =>
    code switch
    {
      "Green" => L["Prop_LedColorGreen"],
      "Red" => L["Prop_LedColorRed"],
      "Yellow" => L["Prop_LedColorYellow"],
      "Orange" => L["Prop_LedColorOrange"],
      "Blue" => L["Prop_LedColorBlue"],
      "Gray" or "Grey" => L["Prop_LedColorGray"],
      _ => code,
    };

  private string FitName(string mode) =>
    mode switch
    {
      "Uniform" => L["Prop_FitUniform"],
      "UniformToFill" => L["Prop_FitUniformToFill"],
      "Fill" => L["Prop_FitFill"],
      "None" => L["Prop_FitNone"],
      _ => mode,
    };

  private string AlarmBannerPresentationName(
    AlarmBannerPresentation presentation
  ) =>
    presentation switch
    {
      AlarmBannerPresentation.CompactSummary => L["Prop_AlarmsOneLine"],
      AlarmBannerPresentation.SeveritySummary => L["Prop_AlarmsBySeverity"],
      _ => L["Prop_AlarmsEveryPending"],
    };

  private string PriorityFloorName(AlarmPriority priority) =>
    priority switch
    {
      AlarmPriority.Critical => L["Prop_PriorityCriticalOnly"],
      AlarmPriority.High => L["Prop_PriorityHighAndWorse"],
      AlarmPriority.Medium => L["Prop_PriorityMediumAndWorse"],
      _ => L["Prop_PriorityEvery"],
    };

  private string ButtonActionName(ButtonAction action) =>
    action switch
    {
      ButtonAction.CommandPoint => L["Prop_ActionUnitCommand"],
      ButtonAction.OpenDashboard => L["Prop_ActionOpenDashboard"],
      ButtonAction.RunLogicAction => L["Prop_ActionLogicAction"],
      _ => L["Prop_ActionWriteValue"],
    };

  /// The authored dashboards offered to open; the first choice is "none".
  private IReadOnlyList<IdOption> DashboardOptions(
    ButtonComponentViewModel vm
  )
  {
    var options = new List<IdOption> { new(null, L["Prop_DashboardNone"]) };
    options.AddRange(
      vm.DashboardChoices.Select(c => new IdOption(c.Id, c.Name))
    );
    return options;
  }

  private void SetButtonColor(
    ButtonComponentViewModel button,
    string text,
    bool dark
  )
  {
    if (dark)
    {
      button.ColorDark = text;
    }
    else
    {
      button.ColorLight = text;
    }
    // As with the progress accent, the revision moves only when the store held something other
    // than the typed text, case ignored, which makes the input redraw with the stored colour.
    if (
      !string.Equals(
        dark ? button.ColorDark : button.ColorLight,
        text,
        StringComparison.OrdinalIgnoreCase
      )
    )
    {
      _buttonColorRevision++;
    }
  }

  /// The actions offered to run; the first choice is "none".
  private IReadOnlyList<IdOption> LogicActionOptions(
    ButtonComponentViewModel vm
  )
  {
    var options = new List<IdOption>
    {
      new(null, UnsetNames.None(Vocabulary)),
    };
    options.AddRange(vm.ActionChoices.Select(c => new IdOption(c.Id, c.Name)));
    return options;
  }

  /// The suggestions for the value a button writes: the screen's own symbols
  /// first, then the catalog points that accept a write.
  private IReadOnlyList<AddressSuggestion> WritablePoints()
  {
    // The list is built once and kept until SyncSuggestions clears it.
    return _writablePoints ??= ModelScreenAddressSuggestions
      .For(ScreenModel, null, true, Vocabulary)
      .Concat(
        AddressSuggestions.For(
          _points.Where(IsWritablePoint).ToList(),
          null,
          Vocabulary
        )
      )
      .ToList();
  }

  private IReadOnlyList<AddressSuggestion> CommandPoints()
  {
    // Only command points that take a string value are offered.
    return _commandPoints ??= AddressSuggestions.For(
      _points.Where(IsRunCommandPoint).ToList(),
      ApplicationDataType.String,
      Vocabulary
    );
  }

  /// A point is offered for a write only when its resolved target accepts
  /// one, as <see cref="ToggleComponentViewModel.IsWritable" /> decides.
  private bool IsWritablePoint(LogicBrowseNode node)
  {
    // A node without an address cannot be resolved, so it is never offered.
    if (node.Address is not { } address)
    {
      return false;
    }
    return ToggleComponentViewModel.IsWritable(
      AddressSpace.Resolve(address)?.Target
    );
  }

  /// The points that resolve to a process command.
  private bool IsRunCommandPoint(LogicBrowseNode node)
  {
    // A node without an address cannot be resolved, so it is never offered.
    if (node.Address is not { } address)
    {
      return false;
    }
    return AddressSpace.Resolve(address)?.Target is ProcessCommandTarget;
  }

  /// The other runnable Process Programs offered to start; the first
  /// choice is "none".
  private IReadOnlyList<IdOption> ChoiceOptions(
    IEnumerable<ProcessRunChoice> choices
  )
  {
    var options = new List<IdOption> { new(null, UnsetNames.None(Vocabulary)) };
    options.AddRange(choices.Select(c => new IdOption(c.Id, c.Name)));
    return options;
  }

  /// The assets offered to draw; the first choice names none.
  private IReadOnlyList<IdOption> AssetOptions(
    IEnumerable<Domain.Features.UserAssets.UserAsset> assets
  )
  {
    // Guid.Empty, not null, stands for "no asset" in this list.
    var options = new List<IdOption>
    {
      new(Guid.Empty, UnsetNames.None(Vocabulary)),
    };
    options.AddRange(assets.Select(a => new IdOption(a.Id, a.Name)));
    return options;
  }

  private static string RotationDegreeLabel(int degrees) => $"{degrees}°";

  private static void SetGlyph(
    IconComponentViewModel vm,
    string glyph
  ) => vm.Glyph = glyph;

  /// <summary>
  /// Up to six decimals are shown and trailing zeros are dropped; for example, 12.5 shows as "12.5"
  /// with the station's separator.
  /// </summary>
  private string SizeShown(IconComponentViewModel vm) =>
    StationDecimal.Write(vm.Size, "0.######", Separator);

  private void SetSize(IconComponentViewModel vm, string text)
  {
    // Text that does not parse, or parses to NaN or infinity, leaves the size as it was instead of
    // storing it.
    if (
      StationDecimal.TryRead(text?.Trim(), Separator, out double size)
      && double.IsFinite(size)
    )
    {
      vm.Size = size;
    }
  }

  /// <summary>
  /// Drops the cached suggestion lists when the catalog or the screen model
  /// has changed.
  /// </summary>
  private void SyncSuggestions()
  {
    var points = AddressSpace.AllPoints;
    // Both lists are compared by reference, so a catalog or model that is replaced, even with
    // equal contents, clears every cached list.
    if (
      ReferenceEquals(_points, points)
      && ReferenceEquals(_modelOffered, ScreenModel)
    )
    {
      return;
    }

    _points = points;
    _modelOffered = ScreenModel;
    // Every cache derived from the points or the screen model is dropped together, so no list
    // mixes the old and the new sources.
    _suggestions.Clear();
    _untypedSuggestions = null;
    _writablePoints = null;
    _commandPoints = null;
  }

  /// <summary>
  /// The suggestions for a field accepting the given type, or any type when
  /// none is given: the screen's declared symbols first, then the catalog
  /// points. Each list is worked out once and kept until the catalog or the
  /// screen model changes.
  /// </summary>
  private IReadOnlyList<AddressSuggestion> Suggest(
    ApplicationDataType? accepted
  )
  {
    if (accepted is not { } type)
    {
      return _untypedSuggestions ??= ModelScreenAddressSuggestions
        .For(ScreenModel, null, false, Vocabulary)
        .Concat(AddressSuggestions.For(_points, null, Vocabulary))
        .ToList();
    }
    // Each accepted type is computed once; later calls for the same type return the same list
    // instance.
    if (!_suggestions.TryGetValue(type, out var ids))
    {
      ids = ModelScreenAddressSuggestions
        .For(ScreenModel, type, false, Vocabulary)
        .Concat(AddressSuggestions.For(_points, type, Vocabulary))
        .ToList();
      _suggestions[type] = ids;
    }
    return ids;
  }

  [global::Microsoft.AspNetCore.Components.Inject]
  private IJSRuntime JS { get; set; } = default!;

  [global::Microsoft.AspNetCore.Components.Inject]
  private ILogicAddressSpace AddressSpace { get; set; } = default!;

  [global::Microsoft.AspNetCore.Components.Inject]
  private IStringLocalizer<LogicStrings> SymbolWords { get; set; } = default!;

  [global::Microsoft.AspNetCore.Components.Inject]
  private IStringLocalizer<Lab.Desktop.Application.Resources.SharedStrings> Vocabulary { get; set; } =
    default!;

  [global::Microsoft.AspNetCore.Components.Inject]
  private IStringLocalizer<Lab.Desktop.Application.Resources.DashboardStrings> Words { get; set; } = default!;

  [global::Microsoft.AspNetCore.Components.Inject]
  private IStringLocalizer<DashboardStrings> L { get; set; } = default!;

  private IReadOnlyList<FluentIconGlyph> IconChoices =>
    _iconChoices ??= FluentIconCatalog.Search(_iconSearch);

  /// Only an icon LED offers the per-state glyph; a written one names its
  /// text instead, which is what `Vm as LedComponentViewModel` keeps apart.
  private bool IconPickerOpen(LedStateRowViewModel row)
  {
    // A written LED has no icons, so any row left open from its icon form is forgotten here. This
    // lets the next render stop the watcher.
    if (Vm is LedComponentViewModel { WritesState: true })
    {
      _iconPickerRow = null;
      return false;
    }
    return ReferenceEquals(_iconPickerRow, row);
  }
  /// <summary>
  /// Opening a row closes any other one, since only one row can be held at a time.
  /// </summary>
  private void ToggleIconPicker(LedStateRowViewModel row) =>
    _iconPickerRow = IconPickerOpen(row) ? null : row;

  private void SearchIcons(string text)
  {
    _iconSearch = text;
    // Clearing the cache makes IconChoices search again with the new text on its next read.
    _iconChoices = null;
  }

  // Removing the state under the open grid must close it and take back
  // its watcher: an armed watcher keeps JS-invoking a removed component, a
  // grid still drawn would press into the next render's row, and a
  // left-behind _iconPickerRow would answer every later row's
  // IconPickerOpen query even though no grid is showing for it.
  private void RemoveState(
    LedComponentViewModel led,
    LedStateRowViewModel row
  )
  {
    if (IconPickerOpen(row))
    {
      _iconPickerRow = null;
    }
    led.States.Remove(row);
  }

  /// Pressing a sign saves its name as the state's icon and closes the grid.
  private void ChooseIcon(
    LedStateRowViewModel row,
    FluentIconGlyph mark
  )
  {
    // A null mark clears the icon to an empty name, which the labels below treat as "none".
    row.Icon = mark?.Name ?? string.Empty;
    _iconPickerRow = null;
  }

  /// Which grid sign the state's saved name is.
  private static bool NamesTheMark(
    LedStateRowViewModel row,
    FluentIconGlyph mark
  ) => string.Equals(row.Icon, mark.Name, StringComparison.OrdinalIgnoreCase);

  /// The state's saved icon name, or a placeholder when it has none.
  private string StateIconLabel(LedStateRowViewModel row) =>
    row.Icon.Length == 0 ? L["Prop_StateIcon2"].Value : row.Icon;

  /// The state's saved icon name, or "no icon" when it has none.
  private string StateIconTitle(LedStateRowViewModel row) =>
    row.Icon.Length == 0 ? L["Prop_NoIcon"].Value : row.Icon;

  protected override void OnParametersSet()
  {
    // A different component now fills the panel, so its predecessor's open row and search text
    // must not carry over.
    if (!ReferenceEquals(_loadedEditorFor, Vm))
    {
      _iconPickerRow = null;
      SearchIcons(string.Empty);
    }
  }

  /// Called from the browser when a press lands outside the open icon grid.
  [JSInvokable]
  public void OnDismiss()
  {
    // A press outside can arrive after the grid already closed through a choice or a toggle; with
    // nothing open there is no state to change and no render to ask for.
    if (_iconPickerRow is null)
    {
      return;
    }
    _iconPickerRow = null;
    // This is called from the browser rather than from a Blazor event, so the re-render is
    // dispatched onto the component's context.
    _ = InvokeAsync(StateHasChanged);
  }

  /// <summary>
  /// Registers the outside-press watcher only while a grid is open, and re-arms it when the open
  /// row changes. The watcher is never torn down and re-added for the same row, so repeated renders
  /// do not pile up browser listeners. When the grid has closed, the watcher is taken back and the
  /// watched row is forgotten.
  /// </summary>
  protected override async Task OnAfterRenderAsync(bool firstRender)
  {
    if (firstRender)
    {
      // The same reference is handed to every watchOutside call, so the browser always calls back
      // into this instance.
      _iconPickerSelf = DotNetObjectReference.Create(this);
    }
    if (_iconPickerRow is null)
    {
      await StopIconPickerWatchAsync();
      _watchedPickerRow = null;
      return;
    }
    // The grid is already watched for this very row; arming it again would only add a second
    // listener.
    if (
      _iconPickerWatching && ReferenceEquals(_watchedPickerRow, _iconPickerRow)
    )
    {
      return;
    }
    await StopIconPickerWatchAsync();
    // Before the first render this reference has not been made yet, and there is nothing the
    // browser could call back into.
    if (_iconPickerSelf is null)
    {
      return;
    }
    _iconPickerWatching = await _interop.WiringAsync(
      "fentatiaPopupDismiss.watchOutside",
      "the icon grid stays open after a press outside it",
      () =>
        JS.InvokeVoidAsync(
            "fentatiaPopupDismiss.watchOutside",
            _iconPickerWatchToken,
            _iconPickerRoot,
            _iconPickerSelf
          )
          .AsTask()
    );
    // The row is only remembered when the wiring succeeded, so a failed attempt is retried on the
    // next render rather than treated as armed.
    _watchedPickerRow = _iconPickerWatching ? _iconPickerRow : null;
  }

  /// <summary>
  /// Clears the flags before the browser call, so a close that fails or is still in flight is not
  /// attempted twice. The next render then starts the watcher anew.
  /// </summary>
  private async ValueTask StopIconPickerWatchAsync()
  {
    if (!_iconPickerWatching)
    {
      return;
    }
    _iconPickerWatching = false;
    _watchedPickerRow = null;
    await _interop.WiringAsync(
      "fentatiaPopupDismiss.close",
      "the closed icon grid leaves its dismiss watcher behind in the browser",
      () =>
        JS.InvokeVoidAsync("fentatiaPopupDismiss.close", _iconPickerWatchToken)
          .AsTask()
    );
  }
}
