using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Web.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>Renders the guided calibration and scale-evidence flow inside one transform-stage row.</summary>
public partial class TwoPointStageAssistant
{
    private TwoPointAssistantSession? _session;
    private NumericTransformStage _sessionStage;
    private Guid _sessionTagId;
    private bool _draftTouched;
    private bool _applying;
    private string? _captureError;

    /// <summary>Owning workspace row whose stage commit method receives an approved correction.</summary>
    [Parameter, EditorRequired] public Pages.Connector Page { get; set; } = default!;
    /// <summary>Route row being edited; required so reads and points use that exact row's transfer basis.</summary>
    [Parameter, EditorRequired] public ChannelNode Tag { get; set; } = default!;
    /// <summary>Transform stage whose stored point triplet the operator is adjusting.</summary>
    [Parameter, EditorRequired] public NumericTransformStage Stage { get; set; }
    /// <summary>Invoked when the operator cancels or after an assisted apply succeeds.</summary>
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>Session created once for the first render and exposed only to this component's markup methods.</summary>
    private TwoPointAssistantSession Session => _session ??= new(Stage);
    /// <summary>True only for the Scale stage (the last of the pipeline), whose preview adds the final value column.</summary>
    private bool ShowFinal => Stage is NumericTransformStage.Scale;
    /// <summary>True while any retained textbox contains text rejected by locale parsing.</summary>
    private bool HasInvalidText => !_point1ExpectedValid || !_point1ReadValid || !_point2ExpectedValid || !_point2ReadValid;
    /// <summary>True when the draft supplies both expected/read pairs.</summary>
    private bool InputsComplete => Session is { Point1Expected: not null, Point1Read: not null, Point2Expected: not null, Point2Read: not null };
    /// <summary>
    /// Scale takes captures from the scale basis; the other stages use calibration.
    /// </summary>
    private string CaptureDescription => Stage is NumericTransformStage.Scale
        ? L["TwoPoint_CaptureUsesScale"]
        : L["TwoPoint_CaptureUsesCalibration"];

    /// <summary>
    /// Derived from Id, so two assistants on one page need different Ids to keep label and error
    /// links unique.
    /// </summary>
    private string Point1ExpectedId => $"{Id}-point-1-expected";
    private string Point1ExpectedErrorId => $"{Point1ExpectedId}-error";
    private string Point1ReadId => $"{Id}-point-1-read";
    private string Point1ReadErrorId => $"{Point1ReadId}-error";
    private string Point2ExpectedId => $"{Id}-point-2-expected";
    private string Point2ExpectedErrorId => $"{Point2ExpectedId}-error";
    private string Point2ReadId => $"{Id}-point-2-read";
    private string Point2ReadErrorId => $"{Point2ReadId}-error";
    private string TitleId => $"{Id}-title";

    /// <summary>Discard an incomplete draft when the row changes, preventing one assistant's values from applying elsewhere.</summary>
    protected override void OnParametersSet()
    {
        // Same row and stage means a plain re-render, so the draft, texts and capture state are
        // kept.
        if (_session is not null && _sessionTagId == Tag.Id && _sessionStage == Stage)
            return;

        // A new tag or stage gets a new session, so points typed for one row cannot be applied to
        // another.
        _session = new(Stage);
        _sessionTagId = Tag.Id;
        _sessionStage = Stage;
        // Text and validity reset together; stale invalid flags would otherwise keep Apply
        // disabled on the new row.
        _point1ExpectedText = _point1ReadText = _point2ExpectedText = _point2ReadText = string.Empty;
        _point1ExpectedValid = _point1ReadValid = _point2ExpectedValid = _point2ReadValid = true;
        _draftTouched = false;
        _captureError = null;
    }

    /// <summary>Parses one expected-value input and immediately clears only that stale derived summary.</summary>
    private void SetExpected(int point, ChangeEventArgs args)
    {
        var raw = args.Value?.ToString() ?? string.Empty;
        var valid = TryParseFinite(raw, out var value);
        if (point == 1)
        {
            _point1ExpectedText = raw;
            _point1ExpectedValid = valid;
            Session.Point1Expected = valid ? value : null;
        }
        else
        {
            _point2ExpectedText = raw;
            _point2ExpectedValid = valid;
            Session.Point2Expected = valid ? value : null;
        }
        DraftChanged();
    }

    /// <summary>Parses one read input. If parsed text conflicts with a captured baseline, remove the other read.</summary>
    private void SetRead(int point, ChangeEventArgs args)
    {
        var raw = args.Value?.ToString() ?? string.Empty;
        var valid = TryParseFinite(raw, out var value);
        if (point == 1)
        {
            _point1ReadText = raw;
            _point1ReadValid = valid;
        }
        else
        {
            _point2ReadText = raw;
            _point2ReadValid = valid;
        }
        // The session gets null for blank or rejected text, so a bad read never keeps its last
        // valid value. The raw text is still kept so the operator can correct it.
        var accepted = Session.SetPointRead(point, valid ? value : null, Tag);
        DraftChanged();
        // Runs after DraftChanged so the baseline-changed message it sets survives; in the other
        // order DraftChanged would clear it.
        if (accepted)
            ClearOtherReadInput(point);
    }

    /// <summary>Stores a captured read for one point, or clears the contradicting opposite read.</summary>
    private void Capture(int point)
    {
        _draftTouched = true;
        // The timestamp is UTC; display goes through the workspace formatter.
        _captureError = Session.Capture(point, Tag, DateTimeOffset.UtcNow, LayerText, out var retainedReadCleared);
        // On failure the read text and validity stay as typed, and the error keeps Apply disabled.
        if (_captureError is not null)
            return;
        // Runs before the read text is refilled, since it sets the baseline message that the
        // capture should show.
        if (retainedReadCleared)
            ClearOtherReadInput(point);
        if (point == 1)
        {
            _point1ReadText = FormatInput(Session.Point1Read);
            _point1ReadValid = true;
        }
        else
        {
            _point2ReadText = FormatInput(Session.Point2Read);
            _point2ReadValid = true;
        }
    }

    /// <summary>Validates the complete draft, asks the workspace to persist it, and closes only after the apply succeeds.</summary>
    private async Task ApplyAsync()
    {
        if (_applying)
            return;
        _draftTouched = true;
        var evaluation = Session.Evaluate(Tag, LayerText);
        // Rebuilt from the session rather than reusing the render's evaluation, so apply uses the
        // draft as it is now.
        if (HasInvalidText || !evaluation.CanApply || evaluation.Correction is not { } correction)
        {
            Feed.Report(evaluation.Error ?? L["TwoPoint_IncompletePoints"].Value, isError: true);
            return;
        }
        // The stage block is rechecked at click time because the workspace can change after the
        // render that enabled the button.
        var blocked = Page.TwoPointApplyBlockReason(Stage);
        if (!string.IsNullOrWhiteSpace(blocked))
        {
            Feed.Report(blocked, isError: true);
            return;
        }
        _applying = true;
        try
        {
            // Closes only on a true result; false keeps the draft so the operator can retry or
            // edit.
            if (await Page.ApplyTwoPointAdjustmentAsync(Tag, correction))
                await OnCancel.InvokeAsync();
        }
        catch (Exception)
        {
            // A generic message keeps filesystem/permission detail out of the editor.
            Feed.Report(L["TwoPoint_NothingRestored"], isError: true);
        }
        finally
        {
            // Cleared in finally so a failed or throwing apply leaves the panel editable; on
            // success OnCancel has already been awaited.
            _applying = false;
        }
    }

    private Task CancelAsync()
        => OnCancel.InvokeAsync();

    /// <summary>Every edit may change the complete point set, so any stale capture message is discarded.</summary>
    private void DraftChanged()
    {
        _draftTouched = true;
        _captureError = null;
    }

    /// <summary>Clears the opposite pair's read after a retained pair is captured or manually entered.</summary>
    private void ClearOtherReadInput(int retainedPoint)
    {
        if (retainedPoint == 1)
        {
            _point2ReadText = string.Empty;
            _point2ReadValid = true;
        }
        else
        {
            _point1ReadText = string.Empty;
            _point1ReadValid = true;
        }
        // Shown as the capture error, so it also disables Apply until the next edit clears it.
        _captureError = TwoPointAssistantSession.BaselineChangedMessage(LayerText);
    }

    private string FormatTimestamp(DateTimeOffset value)
        => Page.ConnectorWorkspace.FormatTimestamp(value);

    /// <summary>Station decimal separator used to parse and format typed values.</summary>
    private DecimalSeparatorStyle Separator => StationDecimal.Of(Localization);

    /// <summary>Parses blank or one finite culture-formatted number; rejects text and NaN/infinity.</summary>
    private bool TryParseFinite(string? text, out double? value)
    {
        // Blank counts as valid but empty, so clearing a box removes that value without an error,
        // and the point stays incomplete.
        if (string.IsNullOrWhiteSpace(text))
        {
            value = null;
            return true;
        }
        // Trimmed first so surrounding spaces are not rejected; a value that parses but is NaN or
        // infinite still fails.
        if (StationDecimal.TryRead(text.Trim(), Separator, out var parsed) && double.IsFinite(parsed))
        {
            value = parsed;
            return true;
        }
        value = null;
        return false;
    }

    /// <summary>Populate a replaced read with editable text using the station's decimal separator.</summary>
    private string FormatInput(double? value)
        => StageReadout.Entry(value, Tag.OpcUaType, Separator);

    /// <summary>Match stored/file text to the station's session presentation.</summary>
    private string FormatPreview(double? value)
        => StageReadout.Text(value, Tag.OpcUaType, Localization);
}
