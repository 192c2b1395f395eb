using Microsoft.Extensions.DependencyInjection;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// Holds the host's service scope factory.
/// </summary>
public sealed record HostServiceScopes(IServiceScopeFactory ScopeFactory);
