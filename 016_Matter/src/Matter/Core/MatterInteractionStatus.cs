namespace Matter.Core;

/// <summary>
/// The status byte of a Matter Interaction Model response, as the specification lists it, so a
/// write, command or subscribe answered with a status is reported with its own cause.
/// </summary>
internal enum MatterInteractionStatus : byte
{
    /// <summary>
    /// Only Success is 0x00, and every other value gives the cause of a refusal. The values are not
    /// contiguous: 0x82 to 0x84 are absent, so a byte cast from a response may match no name.
    /// </summary>
    Success = 0x00,
    Failure = 0x01,
    InvalidSubscription = 0x7D,
    UnsupportedAccess = 0x7E,
    UnsupportedEndpoint = 0x7F,
    InvalidAction = 0x80,
    UnsupportedCommand = 0x81,
    InvalidCommand = 0x85,
    UnsupportedAttribute = 0x86,
    ConstraintError = 0x87,
    UnsupportedWrite = 0x88,
    ResourceExhausted = 0x89,
    NotFound = 0x8B,
    UnreportableAttribute = 0x8C,
    InvalidDataType = 0x8D,
    UnsupportedRead = 0x8F,
    DataVersionMismatch = 0x92,
    Timeout = 0x94,
    Busy = 0x9C,
    AccessRestricted = 0x9D,
    UnsupportedCluster = 0xC3,
    NoUpstreamSubscription = 0xC5,
    NeedsTimedInteraction = 0xC6,
    UnsupportedEvent = 0xC7,
    PathsExhausted = 0xC8,
    TimedRequestMismatch = 0xC9,
    FailsafeRequired = 0xCA,
    InvalidInState = 0xCB,
    NoCommandResponse = 0xCC,
    TermsAndConditionsChanged = 0xCD,
    MaintenanceRequired = 0xCE,
}
