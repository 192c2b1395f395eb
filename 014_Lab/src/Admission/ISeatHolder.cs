namespace Admission;

/// <summary>
/// A running run that holds a unit's seat: Acquire puts it on hold, Release resumes it from the
/// hold, and ReleaseAsync stops it for good and gives the seat back.
/// </summary>
internal interface ISeatHolder
{
    /// <summary>Whether the run is on hold now.</summary>
    bool IsHeld { get; }

    void Acquire();

    void Release();

    Task ReleaseAsync();
}
