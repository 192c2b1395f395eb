using System.Globalization;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// Where a database device's data lives: a server (host, SQL Server instance, port, database), a
/// SQLite file, or an ODBC data source or connection text. Its address form is
/// <c>database://kind?server=...&amp;port=...&amp;database=...</c>; <see cref="Parse"/> reads what
/// <see cref="ToString"/> writes.
/// </summary>
public sealed class DatabaseEndpoint
{
    public const string Scheme = "database";
    public const int MaximumNameLength = 128;

    public DatabaseKind Kind { get; private init; }
    public string Server { get; private init; } = string.Empty;
    public string? Instance { get; private init; }
    /// <summary>Zero takes the database's own port.</summary>
    public int Port { get; private init; }
    public string Database { get; private init; } = string.Empty;
    public string File { get; private init; } = string.Empty;
    public string Odbc { get; private init; } = string.Empty;
    public bool WindowsSignIn { get; private init; }
    public DatabaseEncryption Encryption { get; private init; }

    public int EffectivePort => Port > 0 ? Port : DefaultPort(Kind);

    /// <summary>True when the ODBC text is a connection string (it holds key=value pairs) rather than a data source name.</summary>
    public bool OdbcIsConnectionText => Odbc.Contains('=');

    /// <summary>The port a server kind listens on when none is given; 0 for a file or ODBC source.</summary>
    public static int DefaultPort(DatabaseKind kind) => kind switch
    {
        DatabaseKind.SqlServer => 1433,
        DatabaseKind.PostgreSql => 5432,
        DatabaseKind.MySql => 3306,
        _ => 0,
    };

    public static bool IsServer(DatabaseKind kind) =>
        kind is DatabaseKind.SqlServer or DatabaseKind.PostgreSql or DatabaseKind.MySql;

    /// <summary>
    /// True when the connection takes a user name and password: every server kind except a SQL
    /// Server reached with Windows sign-in, and ODBC, whose text carries no password of its own.
    /// </summary>
    public static bool SignsInWithUser(DatabaseKind kind, bool windowsSignIn) =>
        kind == DatabaseKind.Odbc || (IsServer(kind) && !(kind == DatabaseKind.SqlServer && windowsSignIn));

    /// <summary>True while the device still lacks what says where its database is.</summary>
    public static bool AwaitsAddress(DatabaseKind kind, string? host, string? database, string? file, string? odbc) => kind switch
    {
        DatabaseKind.Sqlite => string.IsNullOrWhiteSpace(file),
        DatabaseKind.Odbc => string.IsNullOrWhiteSpace(odbc),
        _ => string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(database),
    };

    public static bool AwaitsAddress(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return AwaitsAddress(device.DatabaseKind, device.Host, device.DatabaseName, device.DatabaseFile, device.DatabaseOdbc);
    }

    public static DatabaseDeviceFault Check(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return Check(device.DatabaseKind, device.Host, device.Port, device.DatabaseInstance,
            device.DatabaseName, device.DatabaseFile, device.DatabaseOdbc);
    }

    /// <summary>
    /// The first thing wrong with the address's own fields; only the fields of the kind are looked
    /// at, and an empty field passes (<see cref="AwaitsAddress(DatabaseKind, string?, string?, string?, string?)"/> asks for it).
    /// </summary>
    public static DatabaseDeviceFault Check(DatabaseKind kind, string? host, int port, string? instance,
        string? database, string? file, string? odbc)
    {
        switch (kind)
        {
            case DatabaseKind.Sqlite:
                var path = file?.Trim() ?? string.Empty;
                if (path.Length == 0) return DatabaseDeviceFault.None;
                if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || path.Any(char.IsControl))
                    return DatabaseDeviceFault.FileInvalid;
                return IsAbsolute(path) ? DatabaseDeviceFault.None : DatabaseDeviceFault.FileNotAbsolute;
            case DatabaseKind.Odbc:
                var source = odbc?.Trim() ?? string.Empty;
                if (source.Length == 0) return DatabaseDeviceFault.None;
                if (source.Any(char.IsControl)) return DatabaseDeviceFault.OdbcSourceInvalid;
                if (!source.Contains('=')) return DatabaseDeviceFault.None;
                var pairs = source.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (pairs.Any(pair => pair.IndexOf('=') <= 0)) return DatabaseDeviceFault.OdbcTextUnreadable;
                return pairs.Any(pair => pair[..pair.IndexOf('=')].Trim() is var key
                        && (key.Equals("PWD", StringComparison.OrdinalIgnoreCase) || key.Equals("Password", StringComparison.OrdinalIgnoreCase)))
                    ? DatabaseDeviceFault.OdbcTextHasPassword
                    : DatabaseDeviceFault.None;
            default:
                var server = host?.Trim() ?? string.Empty;
                if (server.Length > 0 && (server.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)) || server.IndexOfAny(['/', '?', '&', '#']) >= 0))
                    return DatabaseDeviceFault.ServerInvalid;
                if (kind == DatabaseKind.SqlServer && instance is { Length: > 0 }
                    && (instance.Trim().Length > MaximumNameLength || instance.Any(c => char.IsControl(c) || c == '\\')))
                    return DatabaseDeviceFault.InstanceInvalid;
                if (port is < 0 or > 65535) return DatabaseDeviceFault.PortOutOfRange;
                if (database is { Length: > 0 } && (database.Trim().Length > MaximumNameLength || database.Any(char.IsControl)))
                    return DatabaseDeviceFault.DatabaseNameInvalid;
                return DatabaseDeviceFault.None;
        }
    }

    /// <summary>
    /// Reads a typed server: <c>host</c>, <c>host\instance</c> (SQL Server), <c>host,port</c>
    /// (SQL Server) or <c>host:port</c>. False when the text is not one.
    /// </summary>
    public static bool TryReadServer(DatabaseKind kind, string? text, out string host, out string? instance, out int? port)
    {
        host = string.Empty;
        instance = null;
        port = null;
        var rest = text?.Trim() ?? string.Empty;
        if (rest.Length == 0 || !IsServer(kind))
            return false;

        var portSeparator = kind == DatabaseKind.SqlServer ? ',' : ':';
        var portAt = rest.LastIndexOf(portSeparator);
        if (portAt >= 0)
        {
            if (!int.TryParse(rest[(portAt + 1)..].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var number)
                || number is < 1 or > 65535)
                return false;
            port = number;
            rest = rest[..portAt].Trim();
        }
        if (kind == DatabaseKind.SqlServer && rest.IndexOf('\\') is var slash and >= 0)
        {
            instance = rest[(slash + 1)..].Trim();
            rest = rest[..slash].Trim();
            if (instance.Length == 0) return false;
        }
        host = rest;
        return host.Length > 0 && Check(kind, host, port ?? 0, instance, null, null, null) == DatabaseDeviceFault.None;
    }

    public static DatabaseEndpoint For(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return new DatabaseEndpoint
        {
            Kind = device.DatabaseKind,
            Server = device.Host?.Trim() ?? string.Empty,
            Instance = device.DatabaseKind == DatabaseKind.SqlServer && !string.IsNullOrWhiteSpace(device.DatabaseInstance) ? device.DatabaseInstance.Trim() : null,
            Port = IsServer(device.DatabaseKind) ? device.Port : 0,
            Database = device.DatabaseName?.Trim() ?? string.Empty,
            File = device.DatabaseFile?.Trim() ?? string.Empty,
            Odbc = device.DatabaseOdbc?.Trim() ?? string.Empty,
            WindowsSignIn = device.DatabaseKind == DatabaseKind.SqlServer && device.DatabaseWindowsSignIn,
            Encryption = device.DatabaseEncryption,
        };
    }

    /// <summary>
    /// The reverse of <see cref="For"/>: writes this endpoint onto the device's database settings, its host and its
    /// port. Empty text is stored as null, an awaiting address is null in the settings.
    /// </summary>
    public void ApplyTo(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);
        device.DatabaseKind = Kind;
        device.Host = Server.Length == 0 ? null : Server;
        device.DatabaseInstance = Instance;
        device.Port = Port;
        device.DatabaseName = Database.Length == 0 ? null : Database;
        device.DatabaseFile = File.Length == 0 ? null : File;
        device.DatabaseOdbc = Odbc.Length == 0 ? null : Odbc;
        device.DatabaseWindowsSignIn = WindowsSignIn;
        device.DatabaseEncryption = Encryption;
    }

    /// <summary>True when both name one database: one kind, one server, instance and port, one database, file or source.</summary>
    public bool SameDatabase(DatabaseEndpoint other)
    {
        ArgumentNullException.ThrowIfNull(other);
        if (Kind != other.Kind) return false;
        return Kind switch
        {
            DatabaseKind.Sqlite => string.Equals(File, other.File, StringComparison.OrdinalIgnoreCase),
            DatabaseKind.Odbc => string.Equals(Odbc, other.Odbc, StringComparison.OrdinalIgnoreCase),
            _ => string.Equals(Server, other.Server, StringComparison.OrdinalIgnoreCase)
                 && string.Equals(Instance ?? string.Empty, other.Instance ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                 && EffectivePort == other.EffectivePort
                 && string.Equals(Database, other.Database, StringComparison.OrdinalIgnoreCase),
        };
    }

    /// <summary>Reads the address <see cref="ToString"/> writes; null for any other text.</summary>
    public static DatabaseEndpoint? Parse(string? address)
    {
        const string prefix = Scheme + "://";
        if (address is null || !address.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return null;
        var body = address[prefix.Length..];
        var query = body.IndexOf('?');
        var kindText = query < 0 ? body : body[..query];
        if (!Enum.TryParse<DatabaseKind>(kindText, ignoreCase: true, out var kind) || !Enum.IsDefined(kind) || int.TryParse(kindText, out _))
            return null;
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        if (query >= 0)
        {
            foreach (var pair in body[(query + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                if (equals <= 0) return null;
                values[pair[..equals]] = Uri.UnescapeDataString(pair[(equals + 1)..]);
            }
        }
        var port = 0;
        if (values.TryGetValue("port", out var portText)
            && !int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out port))
            return null;
        var encryption = DatabaseEncryption.Verified;
        if (values.TryGetValue("encryption", out var encryptionText)
            && !Enum.TryParse(encryptionText, ignoreCase: true, out encryption))
            return null;
        return new DatabaseEndpoint
        {
            Kind = kind,
            Server = values.GetValueOrDefault("server") ?? string.Empty,
            Instance = values.GetValueOrDefault("instance"),
            Port = port,
            Database = values.GetValueOrDefault("database") ?? string.Empty,
            File = values.GetValueOrDefault("file") ?? string.Empty,
            Odbc = values.GetValueOrDefault("odbc") ?? string.Empty,
            WindowsSignIn = values.TryGetValue("windowsSignIn", out var signIn) && signIn == "true",
            Encryption = encryption,
        };
    }

    public override string ToString()
    {
        var parts = new List<string>();
        void Add(string name, string? value)
        {
            if (!string.IsNullOrEmpty(value)) parts.Add(name + "=" + Uri.EscapeDataString(value));
        }
        switch (Kind)
        {
            case DatabaseKind.Sqlite:
                Add("file", File);
                break;
            case DatabaseKind.Odbc:
                Add("odbc", Odbc);
                break;
            default:
                Add("server", Server);
                Add("instance", Instance);
                if (Port > 0) Add("port", Port.ToString(CultureInfo.InvariantCulture));
                Add("database", Database);
                if (WindowsSignIn) Add("windowsSignIn", "true");
                if (Encryption != DatabaseEncryption.Verified) Add("encryption", Encryption.ToString());
                break;
        }
        var kind = Kind.ToString().ToLowerInvariant();
        return parts.Count == 0 ? $"{Scheme}://{kind}" : $"{Scheme}://{kind}?{string.Join('&', parts)}";
    }

    private static bool IsAbsolute(string path) =>
        Path.IsPathFullyQualified(path)
        || (path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] is '\\' or '/')
        || path.StartsWith(@"\\", StringComparison.Ordinal);
}
