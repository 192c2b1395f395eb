using System;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>The database tag's fields — the source picker plus its table,
/// column, row, key, date, query, write-mode and command fields — each edit
/// committed for the tag's device and refused while editing is locked.</summary>
public partial class DatabaseTagSourceFields
{
    /// <summary>An example command shown as the command field's placeholder.</summary>
    private const string CommandExample =
        "INSERT INTO results (result, recorded_at) VALUES (@value, @now)";

    /// <summary>
    /// Localizer used for option display names.
    /// </summary>
    [Inject]
    private IStringLocalizer<Lab.Desktop.Application.Resources.ConnectorStrings> LayerText { get; set; } = null!;

    [Inject]
    private IStringLocalizer<ConnectorStrings> L { get; set; } = null!;

    [Parameter, EditorRequired]
    public Pages.Connector Page { get; set; } = null!;

    /// <summary>The Database tag whose fields these are.</summary>
    [Parameter, EditorRequired]
    public ChannelNode Tag { get; set; } = null!;

    /// <summary>A source change settles the write-mode slot
    /// (SettleDatabaseWriteMode) and commits one pending-edit step.</summary>
    private void SetSource(DatabaseTagSource source) => Commit(() =>
    {
        Tag.DatabaseSource = source;
        // Settles the write mode only after the source is set, since the valid modes can depend on
        // the new source.
        Tag.SettleDatabaseWriteMode();
    });

    private void Commit(Action mutate)
    {
        // The refusal check runs before the mutation, so a locked panel leaves the tag untouched
        // rather than changed but unsaved.
        if (Page.ConfigureEditRefused())
            return;
        mutate();
        // A tag with no owning device in the workspace is still changed in memory, but no edit is
        // committed for it.
        if (Page.ConnectorWorkspace.FindDeviceOf(Tag) is { } device)
            Page.CommitTagEdit(device);
    }
}
