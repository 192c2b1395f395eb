namespace Matter.Core;

/// <summary>
/// Which of the two discriminator sizes a setup payload carried.
/// </summary>
internal enum MatterDiscriminatorKind
{
    /// <summary>
    /// The short form the manual code carries.
    /// </summary>
    Short,

    /// <summary>
    /// The full twelve bit form.
    /// </summary>
    Long,
}
