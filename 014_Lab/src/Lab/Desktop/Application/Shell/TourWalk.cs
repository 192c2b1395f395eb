namespace Lab.Desktop.Application.Shell;

/// <summary>
/// The current scene of a guided tour - plain data, so the walker (which pulls the shell's
/// strings and drives its navigation) stays out of any headless test.
/// </summary>

public sealed class TourWalk
{
   IReadOnlyList<TourStop> _stops = Array.Empty<TourStop>();
   int _index = -1;

   /// <summary>Fires when the scene changes: a stop opened, advanced, went back, or closed.</summary>
   public event Action? Changed;

   /// <summary>True while a stop is showing.</summary>
   public bool IsOpen => _index >= 0;

   /// <summary>The stop showing - null while closed.</summary>
   public TourStop? Current => IsOpen ? _stops[_index] : null;

   /// <summary>The 1-based position of the stop showing - 0 while closed.</summary>
   public int Position => _index + 1;

   /// <summary>How many stops the open walk holds - 0 while it is closed.</summary>
   public int Count => IsOpen ? _stops.Count : 0;

   /// <summary>Whether the first stop is showing.</summary>
   public bool IsFirst => _index == 0;

   /// <summary>
   /// Whether the last stop is showing. Next past that stop closes the walk.
   /// </summary>
   public bool IsLast => IsOpen && _index == _stops.Count - 1;

   /// <summary>
   /// Walk the given stops from their first. An empty sequence opens nothing - it stays closed.
   /// </summary>
   public void Start(IReadOnlyList<TourStop> stops)
   {
      ArgumentNullException.ThrowIfNull(stops);

      // An empty list leaves any walk already open untouched and raises no Changed.
      if (stops.Count is 0)
         return;

      _stops = stops;
      _index = 0;
      Changed?.Invoke();
   }

   // Next ends the walk past the last stop.
   public void Next()
   {
      if (!IsOpen)
         return;

      // Past the last stop, Next closes instead of advancing, so Changed fires once with the walk
      // closed.
      if (IsLast)
      {
         Close();
         return;
      }

      _index++;
      Changed?.Invoke();
   }

   /// <summary>
   /// Back does nothing on the first stop and while closed (index -1), so it never reopens a closed
   /// walk or wraps around.
   /// </summary>
   public void Back()
   {
      if (_index <= 0)
         return;

      _index--;
      Changed?.Invoke();
   }

   /// <summary>
   /// Keeps only the stops still <paramref name="offered"/>. The walk stays on its stop when that
   /// stop is kept, moves on to the next kept stop when it is not, and closes when none is left.
   /// Raises Changed only when the walk changed.
   /// </summary>
   public void Retain(IReadOnlyList<TourStop> offered)
   {
      ArgumentNullException.ThrowIfNull(offered);
      if (!IsOpen)
         return;

      var kept = _stops.Where(offered.Contains).ToList();
      if (kept.Count == _stops.Count)
         return;

      if (kept.Count is 0)
      {
         Close();
         return;
      }

      // The first kept stop at or after the current one; past the end, the last kept stop.
      int index = _stops.Take(_index).Count(offered.Contains);
      _stops = kept;
      _index = Math.Min(index, kept.Count - 1);
      Changed?.Invoke();
   }

   public void Close()
   {
      // Closing twice is a no-op, so Changed fires only on a real close.
      if (!IsOpen)
         return;

      // Dropping the list makes Count read 0 and lets the caller's stops go; Start must set both
      // fields again.
      _stops = Array.Empty<TourStop>();
      _index = -1;
      Changed?.Invoke();
   }
}
