using System.Collections.ObjectModel;

/// <summary>A read-only list over an array the caller hands over and no longer changes.</summary>
internal sealed class ArrayReadOnlyList<T>(T[] items) : ReadOnlyCollection<T>(items);

/// <summary>A read-only view over a list the caller hands over and no longer changes.</summary>
internal sealed class ListReadOnlyWrapper<T>(IList<T> items) : ReadOnlyCollection<T>(items);

/// <summary>A read-only list of exactly one item.</summary>
internal sealed class SingleItemList<T>(T item) : ReadOnlyCollection<T>([item]);
