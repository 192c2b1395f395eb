namespace Lab.Desktop.Domain.Features.Process.Sessions;

/// <summary>
/// Payload for a recorded acquisition: the run identity plus the persisted sample
/// snapshot for one acquisition.
/// </summary>
public sealed class AcquisitionRecordedEventArgs : EventArgs
{
  /// <summary>Creates event arguments for a recorded acquisition.</summary>
  public AcquisitionRecordedEventArgs(Guid sessionId, DaqAcquisition acquisition)
  {
    // The acquisition is held by reference, so a handler sees later changes made to it.
    this.SessionId = sessionId;
    this.Acquisition = acquisition;
  }

  /// <summary>The identity of the run that recorded the acquisition.</summary>
  public Guid SessionId { get; }

  /// <summary>The persisted acquisition snapshot (aligned values and qualities).</summary>
  public DaqAcquisition Acquisition { get; }
}
