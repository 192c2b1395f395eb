/*
 * Holds logic folders: Folders lists them, ResolveFolderById may return null, and the Notify
 * methods accept saves and deletions.
 */
using System;
using System.Collections.Generic;
using Lab.Desktop.Domain.Features.Logic.Definitions;

namespace Lab.Desktop.Domain.Features.Logic.Abstractions;

public interface ILogicFolderRegistry
{
    IReadOnlyList<LogicFolder> Folders { get; }

    LogicFolder? ResolveFolderById(Guid id);

    void NotifyFolderSaved(LogicFolder draft);

    void NotifyFolderDeleted(Guid id);
}
