using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas;

/// <summary>
/// A point source the designer uses in place of the project's own points while
/// <c>Use sample data</c> is on.
///
/// <para>Browsing and designer addresses go to the real station when there is one. Every
/// other address resolves to a sample value shaped by the type the station declares for it,
/// so a number is a number, a flag a flag and a word a state. A value is a pure function of
/// the address and the reference time, so a design looks the same every time it is opened.</para>
/// </summary>
public sealed class SampleAddressSpace : ILogicAddressSpace
{
    /// <summary>The range sample numbers fall in.</summary>
    private const double Floor = 20d;
    /// <summary>
    /// Number maps seed % 1000 linearly onto this range: 0 gives 20.0, 999 gives 80.0, 500 gives
    /// 50.0.
    /// </summary>
    private const double Ceiling = 80d;

    private readonly ILogicAddressSpace? _station;
    private readonly DateTimeOffset _reference;
    private Dictionary<string, ApplicationDataType>? _categories;

    public SampleAddressSpace(ILogicAddressSpace? station = null, DateTimeOffset? reference = null)
    {
        _station = station;
        // Fixing the reference time once keeps sampled timestamps steady for the life of this
        // instance; a new instance without one gets a new reference.
        _reference = reference ?? DateTimeOffset.Now;
    }

    /// <summary>
    /// Browsing is the station's own; without a station there is nothing to browse.
    /// </summary>
    public IReadOnlyList<LogicBrowseNode> Browse(LogicAddress? parent = null)
        => _station?.Browse(parent) ?? [];

    public IReadOnlyList<LogicBrowseNode> AllPoints => _station?.AllPoints ?? [];

    /// <summary>
    /// Designer addresses resolve through the station, or to empty text without one; every
    /// other address resolves to its sample value.
    /// </summary>
    public LogicPointHandle Resolve(LogicAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);

        // Designer addresses skip sampling so they keep whatever the station gives them.
        if (address.Root == LogicRoot.Assets)
            return _station?.Resolve(address)
                   ?? new LogicPointHandle(null, () => string.Empty, () => true);

        var value = Sample(address);

        // The value is computed once here; the handle's getter returns that same object on every
        // read rather than sampling again.
        return new LogicPointHandle(null, () => value, () => true);
    }

    /// <summary>
    /// The value a point shows for an address, chosen by the type the station declares for
    /// it.
    ///
    /// <para>The same address always takes the same value, which is what makes the sample
    /// reproducible while the dashboard is being designed.</para>
    /// </summary>
    public object? Sample(LogicAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        var text = address.ToExpressionText();
        // Two addresses with the same expression text share a seed, so they always show the same
        // sample, whichever object carries them.
        var seed = Seed(text);

        return Category(text) switch
        {
            ApplicationDataType.Bool => (seed & 3) != 0,
            ApplicationDataType.Integer => (int)Math.Round(Number(seed)),
            ApplicationDataType.String => Words[seed % Words.Length],
            ApplicationDataType.DateTime => _reference.AddMinutes(-(seed % 180)),
            ApplicationDataType.Image or ApplicationDataType.Icon or ApplicationDataType.Color
                => string.Empty,

            // Any other type, or an address without a declared type, gets a decimal number.
            _ => Number(seed),
        };
    }

    /// <summary>
    /// A value between <see cref="Floor"/> and <see cref="Ceiling"/>, with one decimal.
    /// </summary>
    private static double Number(uint seed)
        => Floor + Math.Round((Ceiling - Floor) * (seed % 1000) / 999d, 1);

    /// <summary>
    /// The declared type of the point at an address, or none when the station has no such
    /// point.
    ///
    /// <para>The types are read once from the station's points and kept by address text,
    /// rather than resolving a handle for each point.</para>
    /// </summary>
    private ApplicationDataType? Category(string address)
    {
        // Built on first use and never refreshed, so points the station gains later read as
        // undeclared and fall back to a decimal number.
        _categories ??= DeclaredCategories();

        return _categories.TryGetValue(address, out var declared) ? declared : null;
    }

    private Dictionary<string, ApplicationDataType> DeclaredCategories()
    {
        var categories = new Dictionary<string, ApplicationDataType>(StringComparer.Ordinal);

        if (_station is null)
            return categories;

        foreach (var node in _station.AllPoints)
        {
            var address = node.Address;

            // Designer addresses never reach the sample path, so their declared types are not
            // kept.
            if (address is null || address.Root == LogicRoot.Assets)
                continue;

            if (node.ValueType is { } type)
                categories[address.ToExpressionText()] = type;
        }

        return categories;
    }

    private static readonly string[] Words =
    ["Ready", "Running", "Auto", "Nominal", "Stable", "Idle"];

    /// <summary>The FNV-1a hash, which is stable across runs where string.GetHashCode is not.</summary>
    private static uint Seed(string text)
    {
        unchecked
        {
            // 0x811C9DC5 is the FNV-1a 32-bit offset basis and 0x01000193 the FNV prime; unchecked
            // lets the multiply wrap modulo 2^32 instead of throwing.
            var hash = 0x811C9DC5u;

            foreach (var ch in text)
                hash = (hash ^ ch) * 0x01000193u;

            return hash;
        }
    }
}
