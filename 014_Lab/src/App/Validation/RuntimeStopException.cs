using System;
using Lab.Desktop.Domain.Features.Licensing;

namespace App.Validation;

/// <summary>
/// Raised when a mandatory host unit cannot be stopped within its bounded wait. The wrapped
/// <see cref="RuntimeStopFailure"/> remains available to callers.
/// </summary>
internal sealed class RuntimeStopException : Exception
{
    /// <summary>
    /// Kept so callers that catch this exception can still inspect the structured failure, not just
    /// the message text.
    /// </summary>
    private readonly RuntimeStopFailure failure;

    public RuntimeStopException(RuntimeStopFailure failure)
        : base(failure.Message)
    {
        this.failure = failure;
    }

    public RuntimeStopFailure Failure
    {
        get
        {
            return this.failure;
        }
    }
}
