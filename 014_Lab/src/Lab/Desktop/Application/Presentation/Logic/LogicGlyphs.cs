using System.Collections.Generic;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Application.Presentation.Logic;

/// Значки раздела «Логика» и площадок под ним.
/// Всё, что сам раздел показывает значком, описано здесь и в <see cref="NodeGlyphs"/>.
internal static class LogicGlyphs
{
    /// <summary>
    /// Segments not listed fall back to the plain folder glyph, so new folders still draw.
    /// </summary>
    internal static string ForProcessFolder(string segment) => segment switch
    {
        "Channels"    => NodeGlyphs.Channels,
        "Procedure"   => NodeGlyphs.Procedure,
        "LastRun"     => NodeGlyphs.Histories,
        "Productivity"=> NodeGlyphs.Productivity,
        "Commands"    => NodeGlyphs.Commands,
        "Next"        => NodeGlyphs.Next,
        _             => NodeGlyphs.Folder,
    };

    /// Дальняя глубина дерева: `Evaluations` у LastRun и лист `Metadata` у Procedure и LastRun.
    internal static string ForProcessDeepFolder(IReadOnlyList<string>? segments) => segments switch
    {
        [_, _, "LastRun", "Evaluations"] or [_, _, "LastRun", "Evaluations", _] => NodeGlyphs.Evaluation,
        [_, _, "Procedure" or "LastRun","Metadata"] => NodeGlyphs.Metadata,
        _                                  => NodeGlyphs.Folder,
    };

    /// Значок значения по его типу.
    internal static string ForValueType(ApplicationDataType? type) => type switch
    {
        ApplicationDataType.Bool                      => NodeGlyphs.BooleanValue,
        ApplicationDataType.Integer or ApplicationDataType.Real => NodeGlyphs.NumericValue,
        ApplicationDataType.String                       => NodeGlyphs.TextValue,
        ApplicationDataType.DateTime                     => NodeGlyphs.DateTimeValue,
        ApplicationDataType.Image                        => NodeGlyphs.Images,
        ApplicationDataType.Icon                         => NodeGlyphs.Icons,
        ApplicationDataType.Color                        => NodeGlyphs.Colors,
        _                                                => NodeGlyphs.UntypedValue,
    };

    /// Лист-папка активов по типу — folder-значок для неизвестного сегмента,
    /// image/icon/color для трёх знакомых.
    internal static string ForAssetFolder(string segment) => segment switch
    {
        "Images"  => NodeGlyphs.Images,
        "Icons"   => NodeGlyphs.Icons,
        "Colors"  => NodeGlyphs.Colors,
        _         => NodeGlyphs.Folder,
    };

    /// Значок точки системного корня; для незнакомой — пусто.
    internal static string ForSystemPoint(string segment) => segment switch
    {
        "Now"       => Cp(0xE504),
        "StartTime" => Cp(0xE35C),
        "Uptime"    => Cp(0xF43D),
        "Version"   => Cp(0xF245),
        _           => string.Empty,
    };

    /// Значок точки OPC UA-сервера; для незнакомой — пусто.
    internal static string ForServerPoint(string segment) => segment switch
    {
        "Running"      => Cp(0xEE8F),
        "StartTime"    => Cp(0xE35C),
        "Uptime"       => Cp(0xF43D),
        "SessionCount" => Cp(0xED49),
        _              => string.Empty,
    };

    /// <summary>
    /// ConvertFromUtf32 yields one string even for code points above 0xFFFF, and throws on
    /// surrogate values.
    /// </summary>
    private static string Cp(int codePoint) => char.ConvertFromUtf32(codePoint);
}
