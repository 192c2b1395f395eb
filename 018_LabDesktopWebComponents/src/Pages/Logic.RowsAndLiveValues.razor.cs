using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Pages
{
    public partial class Logic : ObservingComponent
    {
        [Inject] LogicWorkspaceState State { get; set; } = null!;
        [Inject] ILogicAddressSpace AddressSpace { get; set; } = null!;
        [Inject] IExpressionEvaluator Evaluator { get; set; } = null!;
        [Inject] IConfigurationRenameService ConfigurationRenames { get; set; } = null!;
        [Inject] IActionFeed Feed { get; set; } = null!;
        [Inject] IEngineeringLockService EngineeringLock { get; set; } = null!;
        [Inject] IStationMutationBoundary StationMutations { get; set; } = null!;
        [Inject] IConnectionTypeAppearanceService ConnectionTypes { get; set; } = null!;
        [Inject] WebCommandGate Gate { get; set; } = null!;
        [Inject] IJSRuntime JS { get; set; } = null!;
        [Inject] IStringLocalizer<LogicStrings> L { get; set; } = null!;
        /// <summary>The island's layer words — 《variable》, 《pile》, 《émetteur》.
        /// Its own resource file, read from the application: the logic layer does
        /// not reach into the web's strings to name itself.</summary>
        [Inject] IStringLocalizer<Lab.Desktop.Application.Resources.LogicStrings> LayerText { get; set; } = null!;
        /// <summary>The shared words of the product's vocabulary — the value words
        /// (《vrai》, 《faux》), quality, and the engineering lock — read by the page
        /// and by the panels it renders inline.
        /// Application-side since the vocabulary moved to Application/Resources/SharedStrings.</summary>
        [Inject] IStringLocalizer<Lab.Desktop.Application.Resources.SharedStrings> Vocabulary { get; set; } = null!;
        [Inject] IStringLocalizer<SharedStrings> SharedText { get; set; } = null!;
        [Inject] IStringLocalizer<Lab.Desktop.Web.Resources.DashboardStrings> ConnectionTypeWords { get; set; } = null!;
        [Inject] IStringLocalizer<Lab.Desktop.Application.Resources.DashboardStrings> ConnectionTypeRefusals { get; set; } = null!;
        [SupplyParameterFromQuery(Name = "focus")]
        public string? Focus { get; set; }

        public IStringLocalizer Text => L;
        public IStringLocalizer LayerWords => LayerText;
        public bool EngineeringOperationLocked => EngineeringLock.IsEngineeringLocked;
        public bool StationReadOnly => StationMutations.IsReadOnly;

        /// <summary>Any form of engineering lock on the page: the operational one in
        /// Engineering mode, or the configuration-operation station lock — inert.</summary>
        public bool EngineeringLocked => EngineeringOperationLocked || StationReadOnly;

        /// <summary>
        /// When the boundary gives no reason, the engineering-lock refusal text is shown instead.
        /// </summary>
        string MutationBlockReason => StationMutations.MutationBlockReason
            ?? Lab.Desktop.Application.Shell.StationLockRefusalText.EngineeringLocked(Vocabulary);

        /// <summary>
        /// Throws ArgumentOutOfRangeException for a surrogate or out-of-range code point.
        /// </summary>
        private static string G(int codePoint) => char.ConvertFromUtf32(codePoint);

        protected override void OnInitialized()
        {
            Observe(State);
            Observe(r => EngineeringLock.Changed += r, r => EngineeringLock.Changed -= r);
            Observe(r => StationMutations.Changed += r, r => StationMutations.Changed -= r);
            Observe(r => ConnectionTypes.Changed += r, r => ConnectionTypes.Changed -= r);
            Observe(r => Gate.Changed += r, r => Gate.Changed -= r);
            // Opened after every observer is attached, so a change raised while opening the
            // focused item is not missed.
            OpenFocused();
        }

        private void LoadFolderChildren()
        {
            _folderChildren.Clear();
            if (_selectedFolder is null) return;

            // The exact node lists — what the folder's own row in the tree offers, so
            // the table and the rail cannot disagree and no naming rule guesses a list
            // back. Without a resolved node the table falls back to folder membership.

            var address = _selectedNode?.Address;
            // A resolved node lists exactly what its tree row browses, and returns before the
            // membership fallback below, so the two lists are never merged.
            if (address is not null)
            {
                foreach (var browse in AddressSpace.Browse(address))
                    _folderChildren.Add(new PointRow(browse));
                return;
            }

            // Fallback by folder membership: only direct children whose ParentId is this folder.
            foreach (var child in State.FolderChoices(_selectedFolder.Section)
                .Where(item => item.ParentId == _selectedFolder.Id))
                _folderChildren.Add(new PointRow(child));

            if (_selectedFolder.Section == LogicSection.Actions)
            {
                foreach (var action in ((ILogicActionRegistry)State.Runtime).Actions
                    .Where(item => item.FolderId == _selectedFolder.Id))
                    _folderChildren.Add(new PointRow(action));
            }
            else
            {
                foreach (var trigger in ((ILogicTriggerRegistry)State.Runtime).Triggers
                    .Where(item => item.FolderId == _selectedFolder.Id))
                    _folderChildren.Add(new PointRow(trigger));
            }
        }

        /// <summary>
        /// Picks a resource key by count; for subject "Moved", 0 reads "Moved", 1 reads
        /// "MovedOneReference", and 3 reads "MovedReferences" formatted with 3.
        /// </summary>
        private string FolderResult(string subject, int rewritten) => rewritten switch
        {
            0 => L[subject],
            1 => L[subject + "OneReference"],
            _ => L[subject + "References", rewritten],
        };

        private static LogicSection? SectionOfNode(LogicNode node)
        {
            if (node.Variable is not null) return LogicSection.Variables;
            if (node.Alarm is not null) return LogicSection.Alarms;
            if (node.Action is not null) return LogicSection.Actions;
            if (node.Trigger is not null) return LogicSection.Triggers;
            return null;
        }

        private static Guid IdOfNode(LogicNode node)
        {
            if (node.Variable is not null) return node.Variable.Id;
            if (node.Alarm is not null) return node.Alarm.Id;
            if (node.Action is not null) return node.Action.Id;
            if (node.Trigger is not null) return node.Trigger.Id;
            // Guid.Empty means the node is a folder or point, not an item.
            return Guid.Empty;
        }

        private LogicSection? SectionOfRow(LogicNode node)
        {
            var kind = SectionOfNode(node);
            if (kind is not null) return kind;
            var folder = State.FolderFor(node);
            if (folder is not null) return folder.Section;
            // Last resort for root rows that carry no item and no folder: the section is inferred
            // from the row's name, and any other name gives null.
            return node.Name switch
            {
                "Variables" => LogicSection.Variables,
                "Alarms" => LogicSection.Alarms,
                "Actions" => LogicSection.Actions,
                "Triggers" => LogicSection.Triggers,
                _ => null,
            };
        }

        /// <summary>Whether a folder-table row is the one the reveal marked.</summary>
        public bool IsMarkedRow(PointRow? row)
        {
            if (row is null) return false;
            // Identity is checked first; the node comparison covers a row rebuilt since the mark
            // was set.
            if (ReferenceEquals(_markedRow, row)) return true;
            var marked = _markedNode;
            return marked is not null && row.StandsFor(marked);
        }

        /// <summary>Remembers the row the reveal marked, object or node, so
        /// whichever representation the current folder paints is the one
        /// that takes the mark on its first frame.</summary>
        public void MarkRow(PointRow row)
        {
            // Marking a row ends the pending reveal and drops the node mark, so at most one mark
            // is live and RevealRow returns null afterwards.
            _markedRow = row;
            _markedNode = null;
            _revealNode = null;
        }

        /// <summary>The folder-table row the pending reveal belongs to, or
        /// none — the row, not the node, so the row's eventual remount
        /// finds its own highlight already decided.</summary>
        public PointRow? RevealRow
        {
            get
            {
                // Copied to a local so the lambda sees one value even if a reveal is cleared
                // meanwhile.
                var revealNode = _revealNode;
                return revealNode is null
                    ? null
                    : _folderChildren.FirstOrDefault(row => row.StandsFor(revealNode));
            }
        }

        /// <summary>
        /// Opens the page of one folder-table row: a folder row selects
        /// the folder's node, expanded with the create page open and the
        /// row marked exactly as creating marks it — the two routes land
        /// in the same place; an endpoint row selects the endpoint.
        /// </summary>
        public void OpenRow(PointRow row)
        {
            ArgumentNullException.ThrowIfNull(row);
            Lab.Desktop.Application.Shell.CreationLanding<LogicNode>? landing = null;
            var selected = _selectedNode;
            if (selected is not null)
            {
                // Children are built on demand and the tree is shared with the tick, so
                // EnsureChildren and the landing search run inside the tree gate.
                using var _ = State.TreeGate.EnterScope();
                selected.EnsureChildren();
                // The search starts at the selected node only, so a row lands through the tree
                // only when it stands for a descendant of the current page.
                landing = Lab.Desktop.Application.Shell.CreationLandings.Of(
                    new[] { selected }, node => node.Children, row.StandsFor);
            }

            if (landing is not null)
            {
                // Ancestors open before selection so the marked node is visible when the tree
                // reveal runs.
                foreach (var ancestor in landing.Open) ancestor.IsExpanded = true;
                SelectNode(landing.Marked);
                _treeReveal.Raise();
                return;
            }

            // An action row wins over a trigger row, and a trigger over an address; only one
            // editor opens.
            var action = row.Action;
            if (action is not null)
                SelectAction(action);
            else if (row.Trigger is { } trigger)
                SelectTrigger(trigger);
            else if (row.Address is { } address)
            {
                // An address that no longer resolves, or resolves to neither a variable nor an
                // alarm, selects nothing, yet the tree reveal is still raised.
                switch (AddressSpace.Resolve(address)?.Target)
                {
                    case VariableDefinition variable: SelectVariable(variable); break;
                    case AlarmDefinition alarm: SelectAlarm(alarm); break;
                }
            }

            _treeReveal.Raise();
        }

        /// <summary>
        /// The landing of a fresh variable's save: returning to its folder
        /// with the tree widened to the variable, the editor closed, the new
        /// variable marked — the save is not a dead-end banner. Resets a
        /// filtered tree like every other reveal.
        /// </summary>
        private void LandOn(VariableDefinition created) => LandOn(State.LandingOf(created));
        private void LandOn(ActionDefinition created) => LandOn(State.LandingOf(created));
        private void LandOn(TriggerDefinition created) => LandOn(State.LandingOf(created));
        private void LandOn(AlarmDefinition created) => LandOn(State.LandingOf(created));

        /// <summary>Common choreography for every fresh item.</summary>
        private void LandOn(Lab.Desktop.Application.Shell.CreationLanding<LogicNode>? landing)
        {
            if (landing is null) return;
            // A filtered tree may not contain the new item's row, so any filter is dropped before
            // the reveal; both the text and the filtered roots are cleared so they cannot
            // disagree.
            if (_filteredRoots is not null || _filterText.Length > 0)
            {
                _filterText = string.Empty;
                _filteredRoots = null;
            }
            foreach (var ancestor in landing.Open) ancestor.IsExpanded = true;
            _selectedNode = landing.Page;
            UpdateSelection();
            _treeReveal.Raise();
            // Rows are rebuilt whenever the folder reloads, so the mark is kept as a node rather
            // than a row object; the first row that stands for it takes the mark.
            _markedRow = null;
            _markedNode = landing.Marked;
            // The pending reveal is the same node; RevealRow finds its row in the folder table
            // until MarkRow consumes it.
            _revealNode = landing.Marked;
        }

        /// <summary>
        /// The landing of a destroyed item: back to its parent folder,
        /// destroyed branch left half-open, the gap kept marked. A child
        /// selected in the table changes nothing — the page there belongs
        /// to the folder.
        /// </summary>
        private void LandOnParent(Lab.Desktop.Application.Shell.DeletionLanding<LogicNode>? landing)
        {
            if (landing is null) return;
            if (_filteredRoots is not null || _filterText.Length > 0)
            {
                _filterText = string.Empty;
                _filteredRoots = null;
            }
            foreach (var ancestor in landing.Open) ancestor.IsExpanded = true;
            // A deletion keeps no marked row: the marked item is gone, and the page returns to the
            // parent.
            ClearMark();
            _selectedNode = landing.Page;
            UpdateSelection();
            _treeReveal.Raise();
        }

        private void ClearMark()
        {
            _markedRow = null;
            _markedNode = null;
            _revealNode = null;
        }

        [Inject] private ILocalizationService Localization { get; set; } = null!;
        [Inject] private IStringLocalizer<EventsStrings> QualityWords { get; set; } = null!;

        private void StartTick()
        {
            _tickCts = new System.Threading.CancellationTokenSource();
            _ = TickLoopAsync(_tickCts.Token);
        }

        private async Task TickLoopAsync(System.Threading.CancellationToken cancellationToken)
        {
            // Two refreshes a second for live values, pictures, quality and timestamps; the timer
            // is disposed when the loop ends.
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
            try
            {
                // Cancelling the token makes WaitForNextTickAsync throw
                // OperationCanceledException, which the outer catch swallows; that is the loop's
                // only normal exit.
                while (await timer.WaitForNextTickAsync(cancellationToken))
                {
                    try
                    {
                        // The timer runs off the renderer's context, so each refresh is sent back
                        // through InvokeAsync; reading the tree and calling StateHasChanged from
                        // the timer thread directly would race the renderer.
                        await InvokeAsync(() =>
                        {
                            UpdateLiveValues();
                            CloseEditorDeletedElsewhere();
                            StateHasChanged();
                        });
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // A live refresh that stopped working: one triage line, then keep ticking.
                        if (!_tickFaultJournaled)
                        {
                            // Only the first failure of this page instance is journaled, so a tick
                            // that fails every 500 ms writes one warning, not two a second.
                            _tickFaultJournaled = true;
                            Lab.Desktop.Application.Diagnostics.AppLog.For(
                                Lab.Desktop.Domain.Components.Communication.Primitives.LogSource.Web, "Logic page")
                               .Warning(ex, "A live tick refresh failed; the tick keeps running.");
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private void UpdateLiveValues()
        {
            FollowStation();
            using (State.TreeGate.EnterScope()) State.RefreshTreeIndicators();
            RefreshFilteredIndicators();
            if (_currentContext == LogicSelectionContext.ConfigurationMode) EnsureIconRows();
            // While the folder table or flow chart is shown only its rows are refreshed; the
            // editors below wait until it closes.
            if (_showFolderPanel || _currentContext == LogicSelectionContext.ActionFlowChart)
            {
                foreach (var row in _folderChildren)
                    row.UpdateLiveValue(
                        AddressSpace,
                        Localization,
                        LayerText,
                        Vocabulary,
                        State.ResolveAssetPath);
                return;
            }
            // The point panel likewise returns early, so no editor validation runs while it is
            // open.
            if (_showPointDetails)
            {
                UpdatePointDetails();
                return;
            }

            // Validation is rerun every tick because live values it depends on can change without
            // any edit.
            if (_selectedAction is not null)
            {
                _actionValidationMessage = ValidateActionDraft(
                    BuildActionDraft(_selectedAction.Id));
            }

            if (_selectedTrigger is not null)
            {
                _triggerValidationMessage = ValidateTriggerDraft();
            }

            if (_selectedAlarm is not null)
            {
                _alarmValidationMessage = ValidateAlarmBehavior();
                _alarmConditionMessage = ValidateAlarmCondition();
            }

            if (_selectedVariable is not null)
                UpdateVariableLive(_selectedVariable);
        }

        private void UpdateVariableLive(VariableDefinition variable)
        {
            var draft = BuildVariableDraft(variable.Id);
            _validationMessage = ValidateVariableDraft(draft);

            // A constant shows its stored value, not the draft's evaluation, and its referenced
            // tags are not refreshed.
            if (draft.Kind == VariableKind.Memory)
            {
                UpdateValueOrPreview(draft, variable.Value);
                return;
            }

            // A tag shows the picture behind its word — the icon the binding
            // designates beside the consigned value.
            foreach (var item in _referencedTags)
            {
                // A tag row without an address is skipped and keeps whatever it last showed.
                if (item.Address is null) continue;
                var handle = AddressSpace.Resolve(item.Address);
                item.Resolved = handle is not null;
                if (handle is null)
                {
                    // An unresolved address shows "?" and drops any picture, so an old icon never
                    // outlives its point.
                    item.CurrentValue = "?";
                    item.Picture = null;
                    continue;
                }
                handle.Refresh();
                var picture = PointPicture.Read(handle, State.ResolveAssetPath, Vocabulary);
                if (picture is not null)
                {
                    item.CurrentValue = picture.Words;
                    // A picture with nothing to draw keeps its words but no icon.
                    item.Picture = picture.Drawn is null ? null : picture;
                }
                else
                {
                    item.Picture = null;
                    item.CurrentValue = Lab.Desktop.Application.Shell.ValueReadout.Point(handle, Localization) ?? "—";
                }
            }
            // An invalid draft is never evaluated; the preview is cleared by passing null.
            if (Evaluator.Validate(draft) is not null)
            {
                UpdateValueOrPreview(draft, null);
                return;
            }
            // Evaluation uses the local clock at the moment of the tick.
            var result = Evaluator.Evaluate(draft, DateTimeOffset.Now);
            UpdateValueOrPreview(draft, result.Value);
        }

        private void UpdateValueOrPreview(VariableDefinition draft, object? value)
        {
            // All preview fields are reset first, so switching output type leaves no stale image,
            // glyph or colour.
            _previewImagePath = null;
            _previewGlyph = null;
            _previewColor = null;

            if (!draft.IsPresentationOutput)
            {
                _resultValue = Lab.Desktop.Application.Shell.ValueReadout.Text(value, Localization) ?? "—";
                return;
            }

            // Presentation outputs show a dash instead of text; the preview carries the value.
            _resultValue = "—";
            var raw = value?.ToString();
            switch (draft.OutputType)
            {
                case ApplicationDataType.Image:
                    // An image value must parse as an asset Guid; anything else leaves no image.
                    _previewImagePath = Guid.TryParse(raw, out var assetId) ? State.ResolveAssetPath(assetId) : null;
                    break;
                case ApplicationDataType.Icon:
                    _previewGlyph = raw;
                    break;
                case ApplicationDataType.Color:
                    _previewColor = raw;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Refreshes the inline point panel: the live value behind the
        /// point, read through the address space at display time — the
        /// flow chart's own cadence, so a poll or an action moving the
        /// value shows here without any subscription of its own.
        /// </summary>
        private void UpdatePointDetails()
        {
            // Only a point node with an address has a panel to refresh; otherwise the last values
            // stay as they were.
            if (_selectedNode is not { Kind: LogicNodeKind.Point, Address: { } address }) return;
            var handle = AddressSpace.Resolve(address);
            if (handle is null)
            {
                // An unresolved point clears quality and timestamp too, so no stale stamp sits
                // beside "?".
                _pointValue = "?";
                _pointPicture = null;
                _pointQuality = null;
                _pointTimestamp = null;
                return;
            }
            handle.Refresh();
            // A point that displays a picture shows the picture — the tag's
            // word, its icon, and the stamp the binding designates; the picture
            // goes away with the point, and every other point shows the word it
            // always showed.
            var picture = PointPicture.Read(handle, State.ResolveAssetPath, Vocabulary);
            if (picture is not null)
            {
                _pointValue = picture.Words;
                _pointPicture = picture.Drawn is null ? null : picture;
            }
            else
            {
                _pointValue = Lab.Desktop.Application.Shell.ValueReadout.Point(handle, Localization) ?? "—";
                _pointPicture = null;
            }
            // Any quality other than good reads as unavailable.
            _pointQuality = QualityWords[handle.Good() ? "Quality_Good" : "Quality_Unavailable"];
            // Tags show their source time, variables their application time; any other target
            // shows the moment of this tick.
            _pointTimestamp = handle.Target switch
            {
                Tag => TimestampText(handle.TagReading?.SourceTimestamp),
                VariableDefinition => TimestampText(handle.VariableReading?.ApplicationTimestamp),
                _ => TimestampText(DateTimeOffset.Now),
            };
        }
    }
}
