namespace Lab.Desktop.Domain.Repository;

/// <summary>An export made for someone else. <see cref="SecretsLeftBehind"/> is the protected entries that could not come along — so the card can say, in English, what the recipient will be missing rather than leaving them to discover it from a failed connection.</summary>
public sealed record ConfigExportResult(ConfigBackup File, int SecretsCarried, int SecretsLeftBehind);
