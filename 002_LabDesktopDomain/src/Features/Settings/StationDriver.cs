using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;

namespace Lab.Desktop.Domain.Features.Settings;

/// <summary>
/// The driver kinds this station has chosen to offer to its operators: one row per
/// kind across the whole station (not per User), backing the Client's
/// <c>AddDriverDialog</c>.
/// </summary>
/// <remarks>
/// <para>
/// <b>Whole-station</b>. The dialog shows the same catalog to every operator of the
/// station, so the row carries no user link.
/// </para>
/// <para>
/// <b>The wire key is the row identity</b>. <see cref="Kind"/> stores the
/// <see cref="DriverKind"/> member name and is the primary key: one row per kind, and a
/// stored kind the current <see cref="DriverKind"/> no longer knows is skipped (see
/// <see cref="TryKindOf"/>).
/// </para>
/// <para>
/// <b>Defaults</b>. No rows means an empty set — never "everything", so a station that
/// has not explicitly offered a driver offers none. <see cref="DriverKind.Simulated"/>
/// is just another offered kind, never a fallback when this is empty.
/// </para>
/// </remarks>
public sealed class StationDriver
{
  /// <summary>The offered kind's wire key — the <see cref="DriverKind"/> member name — and primary key.</summary>
  public required string Kind { get; set; }

  /// <summary>Loads <paramref name="repository"/>'s stored kinds, skipping unknown wire keys.</summary>
  public static async Task<IReadOnlySet<DriverKind>> LoadAddedAsync(
    IStationDriverRepository repository,
    CancellationToken cancellationToken = default)
  {
    // Refuse a null repository up front, before anything is awaited.
    ArgumentNullException.ThrowIfNull(repository);
    var kinds = await repository.GetAllAsync(cancellationToken).ConfigureAwait(false);
    // A set, so a kind stored twice, or two stored names that parse to one member, still counts
    // once.
    HashSet<DriverKind> added = new();
    foreach (StationDriver driver in kinds)
    {
      // Any stored name that is not exactly a member name is dropped here rather than thrown, so
      // an older or hand-edited row never breaks loading.
      if (TryKindOf(driver.Kind, out DriverKind kind))
      {
        added.Add(kind);
      }
    }
    return added;
  }

  /// <summary>Adds the <paramref name="kind"/> offer.</summary>
  public static Task AddAsync(
    DriverKind kind,
    IStationDriverRepository repository,
    CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(repository);
    // The key is the member name, so renaming a member orphans its stored rows, which later loads
    // skip.
    return repository.AddAsync(new StationDriver() { Kind = kind.ToString() }, cancellationToken);
  }

  /// <summary>Removes the <paramref name="kind"/> offer.</summary>
  public static Task RemoveAsync(
    DriverKind kind,
    IStationDriverRepository repository,
    CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(repository);
    return repository.RemoveAsync(kind.ToString(), cancellationToken);
  }

  /// <summary>
  /// Attempts to parse a stored <paramref name="name"/> as a <see cref="DriverKind"/>;
  /// returns false (leaving <paramref name="kind"/> as <see cref="DriverKind.Simulated"/>)
  /// for any name that is not exactly a defined member name, numeric strings included.
  /// </summary>
  public static bool TryKindOf(string? name, out DriverKind kind)
  {
    // Enum.TryParse alone accepts numeric strings such as "7" and differently cased names;
    // IsDefined rejects undefined numbers, and the ordinal round-trip check rejects "07", "+1" and
    // similar forms of a defined value.
    if ((!string.IsNullOrWhiteSpace(name))
      && Enum.TryParse(name, ignoreCase: false, out kind)
      && Enum.IsDefined(kind)
      && string.Equals(kind.ToString(), name, StringComparison.Ordinal))
    {
      return true;
    }
    // The out value must be assigned on failure, and a failed parse still reports false, so the
    // Simulated value it leaves is no fallback offer.
    kind = DriverKind.Simulated;
    return false;
  }
}
