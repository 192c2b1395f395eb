namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>Which protocol every exchange with a device is carried by.</summary>
public enum SnmpVersion
{
    /// <summary>
    /// V2c is listed first and is the default, ahead of V1.
    /// </summary>
    V2c,
    V1,
    V3
}

/// <summary>Which hash a version 3 user's authentication runs its passphrase through.</summary>
public enum SnmpAuthProtocol
{
    /// <summary>
    /// Sha1 is the default hash.
    /// </summary>
    Sha1,
    Md5,
    Sha256,
    Sha384,
    Sha512
}

/// <summary>Which cipher a version 3 user's privacy runs its passphrase through.</summary>
public enum SnmpPrivacyProtocol
{
    /// <summary>
    /// Aes128 is the default cipher.
    /// </summary>
    Aes128,
    Des,
    Aes192,
    Aes256
}

/// <summary>How protected a version 3 user's exchanges are: unprotected, only authenticated, or authenticated and encrypted.</summary>
public enum SnmpSecurityLevel
{
    /// <summary>
    /// AuthPriv is the default, the most protected level.
    /// </summary>
    AuthPriv,
    AuthNoPriv,
    NoAuthNoPriv
}

/// <summary>A subtree the Discover operation may read down: system, interfaces, UPS, sensors, or host resources.</summary>
[System.Flags]
public enum SnmpSubtrees
{
    /// <summary>
    /// The members are single bits, so subtrees combine by OR, for example System | Interfaces
    /// gives 3; None, as 0, reads nothing.
    /// </summary>
    None = 0,
    System = 1 << 0,
    Interfaces = 1 << 1,
    Ups = 1 << 2,
    Sensors = 1 << 3,
    HostResources = 1 << 4
}

/// <summary>The shape of a tag's value on the device: one scalar to a Get, a column to a table walk, or a node of the tree.</summary>
public enum SnmpObjectKind
{
    /// <summary>
    /// Scalar is the default kind.
    /// </summary>
    Scalar,
    Column,
    Node
}

/// <summary>Whatever is wrong with the OID a tag is asked for.</summary>
public enum SnmpOidFault
{
    /// <summary>
    /// None is the default, so an unset fault means the OID is usable.
    /// </summary>
    None,
    Empty,
    Malformed,
    UnknownName,
    ArcOutOfRange,
    InvalidStart,
    TooLong,
    /// <summary>
    /// A scalar OID with an instance other than the one a scalar takes.
    /// </summary>
    ScalarInstance,
    /// <summary>
    /// A column OID with no row index.
    /// </summary>
    ColumnNeedsIndex,
    BranchNamesNoValue
}

/// <summary>The data type a device reports for a tag, in SNMP's own terms.</summary>
public enum SnmpSyntax
{
    /// <summary>A signed 32-bit integer.</summary>
    Integer32,

    /// <summary>An unsigned 32-bit counter that wraps at 2^32.</summary>
    Counter32,

    /// <summary>An unsigned 32-bit gauge.</summary>
    Gauge32,

    /// <summary>An elapsed time in hundredths of a second, unsigned 32-bit, wrapping at 2^32.</summary>
    TimeTicks,

    /// <summary>An unsigned 64-bit counter that wraps at 2^64.</summary>
    Counter64,

    /// <summary>A string of bytes that is expected to be text: human-readable names, firmware versions, temperatures reported as text.</summary>
    DisplayString,

    /// <summary>An arbitrary string of bytes: raw values, serial numbers encoded as bytes.</summary>
    OctetString,

    /// <summary>A four-byte address rendered as <c>a.b.c.d</c>.</summary>
    IpAddress,

    /// <summary>A dotted object identifier naming what the device is, for example <c>1.3.6.1.4.1.318.1.1.1.2.2.2.0</c>.</summary>
    ObjectIdentifier
}

/// <summary>Which credential a device's settings still lack, or <c>None</c>.</summary>
public enum SnmpCredentialGap
{
    /// <summary>
    /// None is the default, so an unset gap means no credential is lacking.
    /// </summary>
    None,
    Community,
    UserName,
    AuthPassword,
    PrivacyPassword
}

/// <summary>Everything wrong with an SNMP device's settings, at save time.</summary>
public enum SnmpDeviceFault
{
    /// <summary>
    /// None is the default, so an unset fault means the settings can be saved.
    /// </summary>
    None,
    TimeoutOutOfRange,
    RetriesOutOfRange,
    AuthPasswordTooShort,
    PrivacyPasswordTooShort,
    CredentialTooLong
}
