/*
 * Sends a FeedbackReport asynchronously and returns a FeedbackSendOutcome instead of nothing.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Lab.Desktop.Domain.Features.Feedback.Abstractions;

public interface IFeedbackService
{
    Task<FeedbackSendOutcome> SubmitAsync(
        FeedbackReport report, CancellationToken cancellationToken = default);
}
