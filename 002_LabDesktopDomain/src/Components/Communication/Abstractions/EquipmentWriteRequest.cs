namespace Lab.Desktop.Domain.Components.Communication.Abstractions
{
    /// <summary>
    /// Describes one attempt the router may perform to write a tag. The attempt itself is a
    /// continuation owned by the adapter (it knows how to reach its provider); the router runs it
    /// under its own semaphore / breaker / budget and asks for a cache publish only on success.
    ///
    /// Continuation return contract:
    ///   null  → value attempt accepted (caller updates its own savedTagValues, etc.)
    ///   non-null → value attempt failed; adapter is responsible for any AutoConnect cycle / breaker bookkeeping
    /// </summary>
    public sealed record EquipmentWriteRequest(
        string                             TagKey,
        object?                            Value,
        bool                               PublishNodeCache,
        System.Func<System.Func<bool>, string?> ExecuteGuarded);
}
