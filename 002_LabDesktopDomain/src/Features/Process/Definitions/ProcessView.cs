using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Definitions
{
    /// <summary>
    /// A layout description for the Operator Screen — an ordered, configurable set of cards — owned by one Process
    /// Model. The catalog card kinds (<see cref="ProcessViewCardKind"/>) describe how each piece of information is
    /// shown; <see cref="OrderedCards"/> yields a <see cref="ProcessViewCard"/> for every kind irrespective of whether
    /// this view has stored a row for it.
    /// </summary>
    public sealed class ProcessView
    {
        /// <summary>The display name of the default view.</summary>
        public const string DefaultName = "Overview";

        /// <summary>
        /// Initializes a new instance of the <see cref="ProcessView"/> class with a new identifier.
        /// </summary>
        public ProcessView() { }

        /// <summary>
        /// Initializes a new detached view for an in-memory working copy.
        /// </summary>
        [SetsRequiredMembers]
        public ProcessView(ProcessView source)
        {
            // The copy keeps only the scalar settings; Id is fresh, and ModelId, Model and Cards
            // are left for the caller to set.
            ArgumentNullException.ThrowIfNull(source);

            Name = source.Name;
            Icon = source.Icon;
            Order = source.Order;
            ShowOnHome = source.ShowOnHome;
        }

        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid ModelId { get; set; }
        public ProcessModel? Model { get; set; }
        public required string Name { get; set; }

        /// <summary>The view's own symbol.</summary>
        public string? Icon { get; set; }
        public int Order { get; set; }

        /// <summary>Whether to show this view on the dashboard.</summary>
        public bool ShowOnHome { get; set; }
        public ICollection<ProcessViewCard> Cards { get; set; } = [];

        /// <summary>
        /// Creates the canonical first view of a newly created or reset Process Model.
        /// </summary>
        public static ProcessView DefaultFor(Guid modelId) => new()
        {
            Id = DefaultIdFor(modelId),
            ModelId = modelId,
            Name = DefaultName,
            Order = 0,
        };

        /// <summary>
        /// Returns the deterministic identifier of the canonical default view owned by one Process Model.
        ///
        /// The value is stable across in-memory working copies, persisted read models and database reseeds.
        /// </summary>
        public static Guid DefaultIdFor(Guid modelId)
        {
            // The prefix and the 32-hex-digit "N" form of the model id are both hashed input, so
            // changing either moves every default view to a new identifier.
            byte[] bytes = Encoding.UTF8.GetBytes(string.Concat("fentatia-process-view:", modelId.ToString("N")));
            // The 16-byte MD5 digest fills a Guid exactly; it is used for determinism, not
            // secrecy, so the same model always yields the same default id.
            return new Guid(MD5.HashData(bytes));
        }

        /// <summary>
        /// Every catalog entry and every given screen, in <see cref="Order"/>, with entries that have no stored row
        /// standing in at their catalog position. Stored screens not among <paramref name="screenIds"/> are dropped — see
        /// <see cref="ProcessViewCard.IsScreen"/>.
        /// </summary>
        public IReadOnlyList<ProcessViewCard> OrderedCards(IReadOnlyList<Guid>? screenIds = null)
        {
            IReadOnlyList<Guid> screens = screenIds ?? [];
            Dictionary<ProcessViewCardKind, ProcessViewCard> kinds = [];
            Dictionary<Guid, ProcessViewCard> pinned = [];

            // Of several rows for the same kind or screen, only the first in collection order
            // counts; later duplicates are dropped, as are kind rows whose value is not a defined
            // enum member.
            foreach (ProcessViewCard row in Cards)
            {
                if (row.IsScreen)
                {
                    // IsScreen guarantees ScreenId holds a non-empty value here, so the
                    // null-forgiving access cannot fail.
                    if (screens.Contains(row.ScreenId!.Value))
                        pinned.TryAdd(row.ScreenId!.Value, row);
                }
                else if (row.Card is { } kind && Enum.IsDefined(kind))
                    kinds.TryAdd(kind, row);
            }

            // Rows that have no stored counterpart are given an Order past every stored row. With
            // 3 stored rows, catalog index 2 gets Order 5, so arranged cards keep their place and
            // new ones fall in after them.
            int placed = kinds.Count + pinned.Count;
            // Catalog entries take positions 0 to Catalog.Count - 1 and screens continue from
            // there, so Position is unique and breaks ties between equal Order values.
            List<(int Position, ProcessViewCard Row)> arranged = new(ProcessViewCard.Catalog.Count + screens.Count);

            for (int index = 0; index < ProcessViewCard.Catalog.Count; index++)
            {
                ProcessViewCardKind kind = ProcessViewCard.Catalog[index];
                ProcessViewCard row = kinds.TryGetValue(kind, out ProcessViewCard? persisted)
                    ? persisted
                    : new ProcessViewCard { ViewId = Id, Card = kind, Enabled = true, Order = placed + index };
                arranged.Add((index, row));
            }

            for (int index = 0; index < screens.Count; index++)
            {
                Guid screenId = screens[index];
                int position = ProcessViewCard.Catalog.Count + index;
                ProcessViewCard row = pinned.TryGetValue(screenId, out ProcessViewCard? persisted)
                    ? persisted
                    : new ProcessViewCard { ViewId = Id, ScreenId = screenId, Enabled = false, Order = placed + position };
                arranged.Add((position, row));
            }

            // The result is a fresh list on every call; rows made up for missing entries are not
            // added to Cards until Adopt is called with them.
            List<ProcessViewCard> ordered = new();
            ordered.AddRange(arranged
                .OrderBy(entry => entry.Row.Order)
                .ThenBy(entry => entry.Position)
                .Select(entry => entry.Row));
            return new ReadOnlyCollection<ProcessViewCard>(ordered);
        }

        /// <summary>
        /// <see cref="OrderedCards"/> with the entries marked disabled removed.
        /// </summary>
        public IReadOnlyList<ProcessViewCard> EnabledCards(IReadOnlyList<Guid>? screenIds = null)
        {
            List<ProcessViewCard> enabled = [];
            enabled.AddRange(OrderedCards(screenIds).Where(row => row.Enabled));
            return new ReadOnlyCollection<ProcessViewCard>(enabled);
        }

        /// <summary>
        /// Arranges <see cref="Cards"/> to match the given rows, in order: rows unknown to the collection are added to it, rows of
        /// it that are absent are removed, and every survivor receives the index it has in <paramref name="rows"/>.
        /// </summary>
        /// <remarks>
        /// Hands the collection the exact references <paramref name="rows"/> carries, so that a context tracking
        /// them sees adds and deletes rather than one update per survivor.
        /// </remarks>
        public void Adopt(IReadOnlyList<ProcessViewCard> rows)
        {
            ArgumentNullException.ThrowIfNull(rows);

            HashSet<ProcessViewCard> arranged = rows.ToHashSet();

            // ToList takes a snapshot first, because removing from Cards while enumerating it
            // would invalidate the enumerator.
            foreach (ProcessViewCard dismissed in Cards.Where(row => !arranged.Contains(row)).ToList())
                Cards.Remove(dismissed);

            int index = 0;
            foreach (ProcessViewCard row in rows)
            {
                // Order is rewritten as 0, 1, 2… in the sequence of rows, so ties and gaps left by
                // OrderedCards disappear.
                row.Order = index++;

                // Contains uses reference equality, because ProcessViewCard does not override
                // Equals; a copy made with the copy constructor counts as a new row.
                if (!Cards.Contains(row))
                {
                    row.ViewId = Id;
                    Cards.Add(row);
                }
            }
        }
    }

    /// <summary>
    /// Configuration of <b>one</b> entry on the Process Model's canvas — either an instance of a catalog card kind
    /// (<see cref="ProcessViewCardKind"/>) or a pinned <i>screen</i> (<see cref="ScreenId"/>). Belongs to a
    /// <see cref="ProcessView"/>.
    /// </summary>
    public sealed class ProcessViewCard
    {
        /// <summary>
        /// The height an entry takes when no override is stored.
        /// </summary>
        public const int DefaultHeightPx = 320;

        /// <summary>
        /// The smallest height an entry may be given.
        /// </summary>
        public const int MinHeightPx = 120;

        /// <summary>
        /// The largest height an entry may be given.
        /// </summary>
        public const int MaxHeightPx = 1200;

        /// <summary>
        /// The kinds an entry can be, in the order a view shows them before it has been arranged at all.
        /// </summary>
        public static IReadOnlyList<ProcessViewCardKind> Catalog { get; } = Enum.GetValues<ProcessViewCardKind>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ProcessViewCard"/> class with a new identifier.
        /// </summary>
        public ProcessViewCard() { }

        /// <summary>
        /// Initializes a new detached card for an in-memory working copy.
        /// </summary>
        [SetsRequiredMembers]
        public ProcessViewCard(ProcessViewCard source)
        {
            ArgumentNullException.ThrowIfNull(source);

            // Only display settings are copied; Id is fresh and ViewId and View are left unset.
            Card = source.Card;
            ScreenId = source.ScreenId;
            HeightPx = source.HeightPx;
            Enabled = source.Enabled;
            Order = source.Order;
        }

        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid ViewId { get; set; }
        public ProcessView? View { get; set; }

        /// <summary>
        /// The catalog kind this entry displays, or <see langword="null"/> when it displays a screen instead.
        /// </summary>
        public ProcessViewCardKind? Card { get; set; }

        /// <summary>
        /// The screen a card pins, or <see langword="null"/> when <see cref="Card"/> names a catalog kind.
        /// </summary>
        public Guid? ScreenId { get; set; }

        /// <summary>
        /// Whether this card displays a <i>screen</i> rather than a catalog kind.
        /// </summary>
        public bool IsScreen => ScreenId is { } id && id != Guid.Empty;

        public int Order { get; set; }

        /// <summary>
        /// The height this entry takes on the canvas, as stored; <see cref="ResolvedHeightPx"/> gives it clamped.
        /// </summary>
        public int HeightPx { get; set; } = DefaultHeightPx;
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// <see cref="HeightPx"/> clamped to <see cref="MinHeightPx"/> and <see cref="MaxHeightPx"/>.
        /// </summary>
        public int ResolvedHeightPx => Math.Clamp(HeightPx, MinHeightPx, MaxHeightPx);
    }
}
