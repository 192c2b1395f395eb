using System.Collections.Generic;
using Lab.Desktop.Application.Shell;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Application.Resources;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// The workbench for a label template: its name, its text encoding, its
/// stored commands, the dynamic markers found in them and a test print to
/// an installed printer queue. A command file that is not readable text
/// remains stored exactly as supplied and refuses only the text editor.
/// </summary>
public partial class LabelTemplatePanel
{
    private const long MaximumFileBytes = 2L * 1024 * 1024;
    private const string CommandsErrorId = "as-label-template-commands-error";
    private const string CommandsPlaceholder = "^XA\n^FO40,40^A0N,40,40^FD{{SERIAL}}^FS\n^XZ";
    private const string CommandFileAccept = ".zpl,.epl,.epl2,.cpcl,.prn,.lbl,.txt,text/plain";
    private static readonly IReadOnlyList<LabelTemplateEncoding> EncodingOptions =
        Enum.GetValues<LabelTemplateEncoding>();

    [Inject] private IProcessLabelService Labels { get; init; } = default!;
    [Inject] private IActionFeed Feed { get; init; } = default!;
    [Inject] private IStationMutationBoundary StationMutations { get; init; } = default!;
    [Inject] private IStringLocalizer<ProcessStrings> LayerText { get; init; } = default!;
    [Inject] private IStringLocalizer<SharedStrings> Vocabulary { get; init; } = default!;
    [Inject] private IStringLocalizer<Lab.Desktop.Web.Resources.ProcessStrings> L { get; init; } = default!;
    [Inject] private ILocalizationService Localization { get; init; } = default!;

    [Parameter, EditorRequired] public LabelTemplate Template { get; set; } = null!;
    [Parameter] public bool Disabled { get; set; }

    private Guid _loadedTemplateId;
    private DateTimeOffset _loadedUpdatedAt;
    private string _name = string.Empty;
    private LabelTemplateEncoding _encoding;
    private IReadOnlyList<string> _markers = [];
    private Dictionary<string, string> _testValues =
        new(StringComparer.Ordinal);
    private IReadOnlyList<string> _queues = [];
    private string _selectedQueue = string.Empty;
    private bool _loadingQueues;
    private bool _replacingFile;
    private bool _sendingTest;
    private string? _queueError;
    private string _commandsText = string.Empty;
    private bool _isText = true;
    private string? _opaqueReason;
    private LabelTemplateNewline _newline;
    private string? _commandsError;
    // The command editor is ahead of the stored record while an edit is
    // pending or could not be saved.
    private bool _commandsDirty;

    private bool HasCommands => _commandsText.Length > 0 || Template.Commands.Length > 0;
    private bool StoredCommandsEmpty => Template.Commands.Length == 0;

    private string FileButtonLabel => L[_replacingFile
        ? HasCommands ? "LabelTemplate_Replacing" : "LabelTemplate_Importing"
        : HasCommands ? "LabelTemplate_ReplaceFile" : "LabelTemplate_ImportFile"];

    protected override void OnParametersSet()
    {
        // Only a different record or a newer save reloads the buffers; re-renders with the same
        // record and timestamp leave in-progress edits untouched.
        if (Template.Id == _loadedTemplateId && Template.UpdatedAt == _loadedUpdatedAt)
            return;
        // Computed before _loadedTemplateId is overwritten below, since afterwards the comparison
        // would always be false.
        bool templateChanged = Template.Id != _loadedTemplateId;
        _loadedTemplateId = Template.Id;
        _loadedUpdatedAt = Template.UpdatedAt;
        _name = Template.Name;
        _encoding = Template.Encoding;
        // A pending edit belongs to the current record until it is saved or
        // cancelled. A genuinely different record, however, must not be
        // overwritten by this component's instance-level buffer.
        if (templateChanged || !_commandsDirty)
            LoadCommands();
    }

    protected override async Task OnInitializedAsync() =>
        await RefreshQueuesAsync();

    /// <summary>
    /// Loads the persisted commands: readable text opens in the editor,
    /// anything else opens opaque with the reason it is not text.
    /// </summary>
    private void LoadCommands()
    {
        // Decoding uses the stored encoding, not _encoding, so the editor shows what the saved
        // bytes really mean.
        LabelTemplateTextResult read = LabelTemplateText.Read(Template.Commands.AsMemory(), Template.Encoding);
        _isText = read.IsText;
        _opaqueReason = read.Refusal is null ? null
            : ProcedureRefusalText.For(read.Refusal, LayerText, Vocabulary);
        _newline = read.Newline;
        _commandsText = read.Text;
        _commandsError = null;
        _commandsDirty = false;
        // Markers come from the stored bytes, so they are found even when the commands are opaque
        // and the editor is hidden.
        ReconcileMarkers(LabelTemplateRenderer.ExtractMarkers(Template.Commands.AsMemory()));
    }

    private async Task OnNameChangedAsync(string value)
    {
        string name = value.Trim();
        if (name.Length == 0)
        {
            // A blank or whitespace-only name is refused and the field reverts to the stored name
            // without saving.
            _name = Template.Name;
            Feed.Report(L["LabelTemplate_NameRequired"], true);
            return;
        }
        string previous = Template.Name;
        _name = name;
        Template.Name = name;
        if (!await SaveAsync(L["LabelTemplate_NameNotSaved"]))
        {
            // Restore the buffer and the loaded value together so the
            // next render stays consistent with what is really stored.
            Template.Name = previous;
            _name = previous;
        }
    }

    private async Task OnEncodingChangedAsync(LabelTemplateEncoding value)
    {
        if (value == Template.Encoding)
            return;
        LabelTemplateEncoding previousEncoding = Template.Encoding;
        byte[] previousCommands = Template.Commands;
        byte[] bytes = previousCommands;
        // Opaque commands are not re-encoded: their bytes are kept as they are and only the
        // encoding label changes.
        if (_isText)
        {
            // The editor's text is re-encoded under the new encoding: if
            // it cannot be written there, the change is refused and the
            // stored value stays as it is.
            byte[]? valid = ValidateCommands(_commandsText, value);
            if (valid is null)
            {
                // Resetting the buffer puts the combo box back on the stored encoding, since the
                // bound value would otherwise keep showing the refused choice.
                _encoding = previousEncoding;
                // The new message embeds the refusal that ValidateCommands just recorded, so it
                // must be built after that call and before any other validation replaces
                // _commandsError.
                _commandsError = L["LabelTemplate_EncodingKept", EncodingLabel(previousEncoding), _commandsError ?? string.Empty];
                return;
            }
            bytes = valid;
        }
        _encoding = value;
        Template.Encoding = value;
        Template.Commands = bytes;
        if (await SaveAsync(L["LabelTemplate_EncodingNotSaved"]))
        {
            // Reloading after the save reads the new bytes back under the new encoding, so newline
            // style, markers and the opaque state follow what is now stored.
            LoadCommands();
        }
        else
        {
            // On a failed save the record, its bytes and the buffer return together to their
            // previous values, so the screen never shows an encoding that was not stored.
            Template.Encoding = previousEncoding;
            Template.Commands = previousCommands;
            _encoding = previousEncoding;
        }
    }

    /// <summary>
    /// Takes the on-screen commands without saving and validates them as
    /// typed. The value is saved when it is committed, see
    /// <see cref="OnCommandsChangedAsync"/>.
    /// </summary>
    private void OnCommandsInput(string value)
    {
        _commandsText = value;
        _commandsDirty = true;
        // Validation on each keystroke also refreshes the marker list and test value rows; its
        // bytes are discarded because nothing is saved until commit.
        ValidateCommands(value, _encoding);
    }

    /// <summary>
    /// Saves the committed commands as the bytes they denote in the chosen
    /// encoding, unless they are invalid or unchanged.
    /// </summary>
    private async Task OnCommandsChangedAsync(string value)
    {
        _commandsText = value;
        byte[]? bytes = ValidateCommands(value, _encoding);
        if (bytes is null)
        {
            // An invalid edit stays in the editor for correction.
            _commandsDirty = true;
            return;
        }
        // Committing text that encodes to the stored bytes is not a change, so no save is issued
        // and the editor is marked in step with the record.
        if (bytes.AsSpan().SequenceEqual(Template.Commands))
        {
            _commandsDirty = false;
            return;
        }
        byte[] previous = Template.Commands;
        Template.Commands = bytes;
        if (await SaveAsync(L["LabelTemplate_CommandsNotSaved"]))
        {
            _commandsDirty = false;
        }
        else
        {
            Template.Commands = previous;
            _commandsDirty = true;
        }
    }

    /// <summary>
    /// Encodes the edited text and re-extracts its markers; on refusal it
    /// records the reason and returns null. It never changes the stored
    /// commands.
    /// </summary>
    private byte[]? ValidateCommands(string text, LabelTemplateEncoding encoding)
    {
        try
        {
            // The newline style read from the stored commands is reused, so text loaded with CRLF
            // is written back with CRLF.
            byte[] bytes = LabelTemplateText.Write(text, encoding, _newline);
            IReadOnlyList<string> markers = LabelTemplateRenderer.ExtractMarkers(bytes);
            // Markers follow the edited text even before it is saved, so test value rows appear
            // for markers just typed.
            ReconcileMarkers(markers);
            _commandsError = null;
            return bytes;
        }
        catch (ArgumentException e)
        {
            // A refusal without a localized text falls back to the exception's own message, so the
            // error line is never blank.
            _commandsError = ProcedureRefusalText.Of(e, LayerText, Vocabulary) ?? e.Message;
            return null;
        }
    }

    private async Task ReplaceFileAsync(InputFileChangeEventArgs args)
    {
        if (Disabled)
            return;
        IBrowserFile? file = args.File;
        if (file is null) return;
        string? refusal = FileRefusal(file.Size, L, LayerText, Vocabulary);
        if (refusal is not null)
        {
            Feed.Report(L["LabelTemplate_ReplacementFailed", refusal], true);
            return;
        }
        _replacingFile = true;
        try
        {
            byte[] bytes = await ReadCommandsAsync(file);
            // Markers are extracted only to let a malformed file throw before anything on the
            // template is touched; the result is discarded because LoadCommands re-extracts after
            // a successful save.
            _ = LabelTemplateRenderer.ExtractMarkers(bytes.AsMemory());
            byte[] previousCommands = Template.Commands;
            string? previousFileName = Template.SourceFileName;
            Template.Commands = bytes;
            Template.SourceFileName = file.Name;
            if (await SaveAsync(L["LabelTemplate_ReplacementNotSaved"]))
            {
                LoadCommands();
            }
            else
            {
                Template.Commands = previousCommands;
                Template.SourceFileName = previousFileName;
            }
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or IOException)
        {
            Feed.Report(L["LabelTemplate_ReplacementFailed", ProcedureRefusalText.Of(e, LayerText, Vocabulary) ?? e.Message], true);
        }
        finally
        {
            _replacingFile = false;
        }
    }

    private async Task<bool> SaveAsync(string failurePrefix)
    {
        // A write the station's connection refuses applies nothing; the
        // refusal is reported through the activity feed.
        if (ConnectionDispatch.RefusesWrite(StationMutations, Feed))
            return false;
        try
        {
            await Labels.SaveTemplateAsync(Template);
            return true;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or IOException)
        {
            Feed.Report(L["LabelTemplate_FailureWithReason", failurePrefix, ConfigurationNameRefusalText.Of(e, Vocabulary)], true);
            return false;
        }
    }

    private async Task RefreshQueuesAsync()
    {
        _loadingQueues = true;
        _queueError = null;
        try
        {
            // Assigned only after the call succeeds; on failure the catch clears the list and
            // selection instead of keeping stale queues.
            var queues = await Labels.GetInstalledPrinterQueuesAsync();
            _queues = queues;
            // A queue that has since left the installation must stop
            // being offered as already-chosen selection.
            if (!_queues.Contains(_selectedQueue, StringComparer.OrdinalIgnoreCase))
                _selectedQueue = string.Empty;
        }
        catch (Exception e)
        {
            _queues = [];
            _selectedQueue = string.Empty;
            _queueError = L["LabelTemplate_QueuesFailed", e.Message];
        }
        finally
        {
            _loadingQueues = false;
        }
    }

    private async Task SendTestAsync()
    {
        if (Disabled || string.IsNullOrWhiteSpace(_selectedQueue))
        {
            return;
        }
        _sendingTest = true;
        try
        {
            // The values are copied so edits made while the print is in flight do not alter the
            // map being sent.
            var values = new Dictionary<string, string>(_testValues, StringComparer.Ordinal);
            // The test print goes by template id, so it uses the stored commands rather than
            // unsaved editor text.
            await Labels.PrintTestAsync(Template.Id, values, _selectedQueue);
            Feed.Report(L["LabelTemplate_TestSent", _selectedQueue], false);
        }
        catch (Exception e)
        {
            Feed.Report(L["LabelTemplate_TestFailed", ProcedureRefusalText.Of(e, LayerText, Vocabulary) ?? e.Message], true);
        }
        finally
        {
            _sendingTest = false;
        }
    }

    // An edit kept across a reload is kept for the same marker only.
    private void ReconcileMarkers(IReadOnlyList<string> markers)
    {
        var prior = _testValues;
        _markers = markers;
        // Only markers still present keep their entered values; a new marker starts empty and a
        // removed one loses its value. For prior {A:"1", B:"2"} and markers [B, C] the result is
        // {B:"2", C:""}.
        _testValues = markers.ToDictionary(
            marker => marker,
            marker => prior.GetValueOrDefault(marker) ?? string.Empty,
            StringComparer.Ordinal);
    }

    private void SetTestValue(string marker, string value) =>
        _testValues[marker] = value;

    private void OnQueueChanged(string value) => _selectedQueue = value;

    private IReadOnlyList<string> QueueOptions =>
        [string.Empty, .. _queues];

    private string QueueOptionLabel(string queue) =>
        queue.Length > 0 ? queue : L[_queues.Count == 0 ? "Sample_NoInstalledQueues" : "Sample_ChooseQueue"];

    /// <summary>
    /// Judges an imported or replacement file's size before its content
    /// is read: a refusal when it exceeds the 2 MiB ceiling or is empty,
    /// otherwise null.
    /// </summary>
    internal static string? FileRefusal(long size, IStringLocalizer text, IStringLocalizer layerText, IStringLocalizer vocabulary)
    {
        if (size > MaximumFileBytes)
            return ProcedureRefusalText.For(
                ProcedureRefusal.For(ProcedureRefusalReason.LabelTemplateTooLarge), layerText, vocabulary);
        // An empty file is refused here so no zero-byte command set can replace the stored one.
        return size is 0 ? text["LabelTemplate_FileEmpty"].Value : null;
    }

    private static async Task<byte[]> ReadCommandsAsync(IBrowserFile file)
    {
        // The stream limit matches MaximumFileBytes, so reading fails rather than buffering more
        // than the ceiling even if the reported size understates the content.
        await using var source = file.OpenReadStream(MaximumFileBytes);
        // The capacity cast is checked, so a size beyond int range throws OverflowException, which
        // is outside the import handler's catch filter; sizes reaching here are at most 2 MiB
        // after FileRefusal, so the cast fits.
        using var destination = new MemoryStream(checked((int)file.Size));
        await source.CopyToAsync(destination);
        return destination.ToArray();
    }

    private static string EncodingLabel(LabelTemplateEncoding encoding) => encoding switch
    {
        LabelTemplateEncoding.Utf8 => "UTF-8",
        LabelTemplateEncoding.Latin1 => "Latin-1",
        _ => "ASCII"
    };

    private string SourceDescription
    {
        get
        {
            if (StoredCommandsEmpty)
                return L["LabelTemplate_NothingStored"];
            string origin = Template.SourceFileName is { Length: > 0 } source
                ? L["LabelTemplate_ImportedFrom", source].Value
                : L["LabelTemplate_WrittenHere"].Value;
            string size = FileSizeReadout.Of(Template.Commands.Length, Localization);
            // The CRLF wording applies only to readable text, since opaque bytes have no newline
            // style read from them.
            return _isText && _newline is LabelTemplateNewline.CrLf
                ? L["LabelTemplate_StoredWithCrLf", origin, size]
                : L["LabelTemplate_Stored", origin, size];
        }
    }

    private static string MarkerText(string marker) => "{{" + marker + "}}";
}
