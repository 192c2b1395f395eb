namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>Everything wrong with a database device's own folder, port, name or connection string.</summary>
public enum DatabaseDeviceFault
{
    None,
    ServerInvalid,
    InstanceInvalid,
    /// <summary>
    /// A port outside what a TCP port can hold.
    /// </summary>
    PortOutOfRange,
    DatabaseNameInvalid,
    FileNotAbsolute,
    FileInvalid,
    OdbcSourceInvalid,
    OdbcTextUnreadable,
    /// <summary>
    /// A free-form ODBC text that carries a password of its own.
    /// </summary>
    OdbcTextHasPassword
}

/// <summary>How a database connection is encrypted: with a verified certificate, trusting the server's certificate as it is, or not at all.</summary>
public enum DatabaseEncryption
{
    /// <summary>
    /// Verified is the first member, so an unset value means a verified certificate rather than no
    /// encryption.
    /// </summary>
    Verified,
    TrustServerCertificate,
    Off
}

/// <summary>Which kind of database a device talks to.</summary>
public enum DatabaseKind
{
    SqlServer,
    PostgreSql,
    MySql,
    Sqlite,
    Odbc
}
