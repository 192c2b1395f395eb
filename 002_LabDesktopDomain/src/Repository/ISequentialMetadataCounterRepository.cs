using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Abstractions;

namespace Lab.Desktop.Domain.Repository
{
    public interface ISequentialMetadataCounterRepository
    {
        Task<IReadOnlyList<MetadataCounterState>> GetAllAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Brings the model's counter identity into line with its current definition; ReserveAsync
        /// does this for every model it is asked about.
        /// </summary>
        Task ReconcileModelAsync(Guid modelId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Overwrites the counter's next value directly, so a value below one already issued can be
        /// issued again.
        /// </summary>
        Task SetNextValueAsync(Guid stateId, long nextValue, CancellationToken cancellationToken = default);

        /// <summary>
        /// Durably reserves one value for each request, after reconciling the counter identity of
        /// every requested model. The returned numbers correspond to the supplied request order.
        /// </summary>
        Task<IReadOnlyList<long>> ReserveAsync(
            IReadOnlyList<SequentialMetadataCounterRequest> requests,
            CancellationToken cancellationToken = default);
    }
}
