using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Services.Validation;

/// <summary>
/// Одна причина, по которой сохранённый объект сейчас не запускается, собранная так, чтобы её можно было
/// прочитать списком и показать рядом с тем местом, где её чинят.
/// </summary>
public sealed record ValidationIssue(
    ValidationIssueKind Kind,
    string TypeName,
    string Name,
    string Location,
    string Field,
    string BrokenReference,
    string Detail,
    Guid OwnerId,
    /// <summary>Тот объект, до которого нужно добраться, чтобы исправить: вид в витрине, ГВ, команда, процедура, расписание.</summary>
    Guid TargetId,
    /// <summary>Раздел редактора объекта, в котором это чинят; отсутствует (<c>None</c>) у промахов самого описания, где не у чего выбирать раздел.</summary>
    ProcessRepairScreen Screen = ProcessRepairScreen.None)
{
    /// <summary>Указывает ли промах на несуществующую ссылку, а значит и на <i>цель</i>.</summary>
    public bool NamesATarget => BrokenReference.Length > 0;

    /// <summary>Человеческое объяснение одной строки для списка и для ответа инструмента.</summary>
    public string Explanation(IStringLocalizer text)
        => NamesATarget
            ? text["Issue_ExplanationTarget", Subject(text), Field, BrokenReference]
            : text["Issue_ExplanationDetail", Subject(text), Field, Detail];

    /// <summary>
    /// The "in" wording is used only when a location is present; an empty location drops that part
    /// rather than leaving a dangling phrase.
    /// </summary>
    private string Subject(IStringLocalizer text)
        => Location.Length > 0
            ? text["Issue_SubjectIn", TypeName, Name, Location]
            : text["Issue_Subject", TypeName, Name];

    /// <summary>
    /// This leaves the detail empty and puts the reference in the field, so NamesATarget is true
    /// whenever brokenReference is non-empty. An empty brokenReference here makes the issue read as
    /// a detail issue with an empty detail.
    /// </summary>
    public static ValidationIssue Missing(
        ValidationIssueKind kind, string typeName, string name, string location,
        string field, string brokenReference, Guid ownerId, Guid targetId,
        ProcessRepairScreen screen = ProcessRepairScreen.None)
        => new(kind, typeName, name, location, field, brokenReference, string.Empty, ownerId, targetId, screen);

    /// <summary>
    /// This leaves the broken reference empty, so the explanation always uses the detail form and
    /// the issue names no missing target.
    /// </summary>
    public static ValidationIssue Misconfigured(
        ValidationIssueKind kind, string typeName, string name, string location,
        string field, string detail, Guid ownerId, Guid targetId,
        ProcessRepairScreen screen = ProcessRepairScreen.None)
        => new(kind, typeName, name, location, field, string.Empty, detail, ownerId, targetId, screen);
}
