using System;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Logic;

/// <summary>
/// Что сказать на экране, правка которого не доходит до логики под этим корнем, и куда вести,
/// чтобы править её там, где она правится.
/// </summary>
public sealed record LogicEditedElsewhereNotice(
    string Sentence,
    string? OpenLabel,
    string? Route,
    string? Glyph,
    LocalPermission? OpenPermission)
{
    /// <summary>
    /// Returns null for a null root or any root not listed, so callers show no notice then.
    /// </summary>
    public static LogicEditedElsewhereNotice? For(
        LogicRoot? root,
        IStringLocalizer text)
    {
        // Checked before the switch so a missing localizer throws even when the root gives no
        // notice.
        ArgumentNullException.ThrowIfNull(text);
        return root switch
        {
            LogicRoot.Connector => new(
                text["Notice_Connector"],
                text["Notice_OpenConnector"],
                "/connector",
                NodeGlyphs.Connector,
                LocalPermission.ConnectorConfigure),
            LogicRoot.Process => new(
                text["Notice_Process"],
                text["Notice_OpenProcess"],
                "/process",
                NodeGlyphs.Process,
                LocalPermission.ProcessManage),
            //   сервер правят на странице коннекторов, под тем же правом
            LogicRoot.Server => new(
                text["Notice_Server"],
                text["Notice_OpenConnector"],
                "/connector?server=opcua",
                NodeGlyphs.Connector,
                LocalPermission.ConnectorConfigure),
            //   системные точки нигде не правятся: ни ссылки, ни значка
            LogicRoot.System => new(text["Notice_System"], OpenLabel: null, Route: null, Glyph: null, OpenPermission: null),
            _ => null,
        };
    }

    /// Корни, которые страница показывает, но не правит.
    public static bool IsShownOnly(LogicRoot? root) =>
        root is LogicRoot.System or LogicRoot.Server or LogicRoot.Connector or LogicRoot.Process;
}
