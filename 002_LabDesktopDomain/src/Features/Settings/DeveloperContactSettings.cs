namespace Lab.Desktop.Domain.Features.Settings;

/// <summary>System-wide developer contact. Empty fields mean "not set".</summary>
public sealed class DeveloperContactSettings
{
    /// <summary>Singleton key; only ever 1.</summary>
    public const int SingletonId = 1;

    /// <summary>The maximum length of the integrator's own identifier: thirty-two characters.</summary>
    public const int IntegratorIdMaxLength = 32;

    public int Id { get; set; } = SingletonId;

    /// <summary>Phone number, email, or freetext ("Call weekdays 9-17").</summary>
    public string? Contact { get; set; }

    /// <summary>The integrator's own identifier for this system. Up to thirty-two characters; blank means it was never set.</summary>
    public string? IntegratorId { get; set; }
}
