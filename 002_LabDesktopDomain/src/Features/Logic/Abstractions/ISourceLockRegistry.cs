/*
 * Tracks locks on write sources by owner Guid. TryExecuteWrite takes the write as a delegate and
 * returns a bool, with a holder string given out, and Holder returns a nullable string.
 */
using System;
using System.Collections.Generic;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Domain.Features.Logic.Abstractions;

public interface ISourceLockRegistry
{
    void Acquire(
        Guid owner, string ownerLabel, IReadOnlyCollection<object> sources);

    void ReplaceInterlockBlocks(
        IReadOnlyCollection<SourceWriteBlock> blocks);

    void Release(Guid owner);

    bool TryExecuteWrite(
        object source, Guid? self, Func<bool> write, out string holder);

    string? Holder(object source, Guid? self);
}
