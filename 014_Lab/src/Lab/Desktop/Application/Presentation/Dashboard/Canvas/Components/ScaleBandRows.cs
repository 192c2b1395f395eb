using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// The scale's bands being edited, as rows. Every change reorders the rows by their upper bounds and
/// saves the whole set at once.
/// </summary>
public sealed class ScaleBandRows
{
    private readonly Action<IReadOnlyList<ScaleBand>> _persist;

    public ObservableCollection<ScaleBandRowViewModel> Rows { get; } = [];

    internal ScaleBandRows(IReadOnlyList<ScaleBand> bands, Action<IReadOnlyList<ScaleBand>> persist)
    {
        ArgumentNullException.ThrowIfNull(persist);

        _persist = persist;

        // Loaded bands are ordered first, so the rows start in the same order Persist keeps.
        foreach (var band in ScaleBands.Ordered(bands))
        {
            Rows.Add(Row(band));
        }
    }

    public bool Any => Rows.Count > 0;

    /// <summary>
    /// A fresh band with an unset boundary, to be filled in rather than invented.
    /// </summary>
    public void Add()
    {
        // NaN marks the bound as unset; Place sorts it last until a real value is entered.
        Rows.Add(Row(new ScaleBand { UpperBound = double.NaN }));

        Persist();
    }

    public void Remove(ScaleBandRowViewModel? row)
    {
        // A row not in this list is ignored, so nothing is saved for it.
        if (row is null || !Rows.Remove(row))
        {
            return;
        }

        Persist();
    }

    public void MoveUp(ScaleBandRowViewModel? row) => Swap(row, offset: -1);

    public void MoveDown(ScaleBandRowViewModel? row) => Swap(row, offset: 1);

    public bool CanMoveUp(ScaleBandRowViewModel? row) => row is not null && Rows.IndexOf(row) > 0;

    public bool CanMoveDown(ScaleBandRowViewModel? row)
    {
        if (row is null)
        {
            return false;
        }

        var index = Rows.IndexOf(row);

        return index >= 0 && index < Rows.Count - 1;
    }

    /// <summary>
    /// Every row as a band, ordered the way the scale runs.
    /// </summary>
    public IReadOnlyList<ScaleBand> ToBands()
    {
        var bands = new List<ScaleBand>();

        bands.AddRange(Rows.Select(row => row.ToBand()));

        return ScaleBands.Ordered(bands.AsReadOnly());
    }

    private ScaleBandRowViewModel Row(ScaleBand band) => new ScaleBandRowViewModel(band, Persist);

    /// <summary>
    /// Swaps a row's meaning with its neighbour's and saves.
    /// </summary>
    private void Swap(ScaleBandRowViewModel? row, int offset)
    {
        if (row is null)
        {
            return;
        }

        var index = Rows.IndexOf(row);
        var target = index + offset;

        if (index < 0 || target < 0 || target >= Rows.Count)
        {
            return;
        }

        // Values are exchanged rather than rows moved: Persist reorders by bound right after, so a
        // moved row would slip back into place.
        row.SwapMeaning(Rows[target]);
        Persist();
    }

    /// <summary>
    /// Reorder by the bounds, and save — one entry.
    /// </summary>
    private void Persist()
    {
        // Rows are sorted before saving, so the view and the saved list agree on order.
        Reorder();
        _persist(ToBands());
    }

    private void Reorder()
    {
        // OrderBy is stable, so rows with equal bounds, or several unset ones, keep their relative
        // order.
        var ordered = Rows.OrderBy(Place).ToList();

        for (var i = 0; i < ordered.Count; i++)
        {
            var from = Rows.IndexOf(ordered[i]);

            if (from != i)
            {
                // Move, unlike clearing and refilling, keeps the row objects and raises only move
                // notifications, so bound controls keep their rows.
                Rows.Move(from, i);
            }
        }
    }

    /// <summary>
    /// Where a row belongs: its upper bound, an unset bound last.
    /// </summary>
    private static double Place(ScaleBandRowViewModel row)
    {
        var bound = row.ToBand().UpperBound;

        // NaN does not compare consistently, so it is mapped to positive infinity so that unset
        // bounds sort after every finite one.
        return double.IsFinite(bound) ? bound : double.PositiveInfinity;
    }
}
