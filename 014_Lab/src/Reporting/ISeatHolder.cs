namespace Reporting;

/// <summary>
/// What holds a unit's seat for a pending run (a recipe executor, a cycle runner): <see cref="Acquire"/>
/// puts the run on hold, <see cref="Release"/> resumes it from the hold, and <see cref="ReleaseAsync"/>
/// stops it for good.
/// </summary>
internal interface ISeatHolder
{
    /// <summary>Whether the run is on hold.</summary>
    bool IsHeld { get; }

    /// <summary>Puts the run on hold.</summary>
    void Acquire();

    /// <summary>Resumes the run from a hold.</summary>
    void Release();

    /// <summary>Stops the run for good and waits for it to end.</summary>
    Task ReleaseAsync();
}
