using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Sessions;

/// <summary>
/// One persisted acquisition: per-channel values with a quality list that is meant to line up with
/// them index for index.
/// </summary>
public sealed class DaqAcquisition
{
  public long Id { get; set; }
  public DateTimeOffset Timestamp { get; set; }
  public List<object?> Values { get; set; } = new();

  /// <summary>
  /// Per-channel acquisition result kind, index-aligned with <see cref="Values"/>.
  /// </summary>
  public List<DaqValueQuality> Qualities { get; set; } = new();

  /// <returns>
  /// True when <see cref="Values"/> and <see cref="Qualities"/> carry 1:1 indices.
  /// </returns>
  public bool IsAligned => Values.Count == Qualities.Count;

  /// <summary>
  /// Returns the result kind of channel <paramref name="index"/>,
  /// <see cref="DaqValueQuality.Ok"/> only on a real sample.
  /// </summary>
  /// <remarks>
  /// An index past either list reads as <see cref="DaqValueQuality.Unavailable"/>, and so does
  /// one that merely exists on the value side: a misaligned acquisition
  /// proves nothing about the channel it would answer for, so the kind is
  /// read only at a slot the two lists share.
  /// </remarks>
  public DaqValueQuality QualityAt(int index) =>
      index >= 0 && index < Values.Count && index < this.Qualities.Count
          ? this.Qualities[index]
          : DaqValueQuality.Unavailable;

  /// <summary>
  /// Returns the value of channel <paramref name="index"/> — null wherever
  /// <see cref="QualityAt"/> says the channel carries no sample, so a
  /// placeholder can never be mistaken for a reading.
  /// </summary>
  public object? ValueAt(int index) =>
      this.QualityAt(index) is DaqValueQuality.Good && index >= 0 && index < Values.Count
          ? Values[index]
          : null;
}
