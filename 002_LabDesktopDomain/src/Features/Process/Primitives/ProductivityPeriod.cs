namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// Observable progress periods. They do not predict future productivity.
/// </summary>
public enum ProductivityPeriod
{
    /// <summary>
    /// Periods show observed progress only.
    /// </summary>
    Today,
    Rolling,
}
