/*
 * Three node kinds in the logic tree; Folder is the default.
 */
namespace Lab.Desktop.Domain.Features.Logic.Primitives;

public enum LogicNodeKind { Folder, Point, Member }
