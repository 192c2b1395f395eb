using System.Data.Common;
using System.Text.RegularExpressions;

using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;

using Microsoft.Data.SqlClient;

using MySqlConnector;

using Npgsql;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The reason one connection test of a database was refused by the server, put as the
/// setting to change on the server and the text of the instructions to read about it: the
/// browser service or TCP/IP under SQL Server, the listen address and pg_hba.conf under
/// PostgreSQL, the listen address and the account host under MySQL.
/// </summary>
/// <param name="Finding">                 The setting the server is asking to have changed. </param>
/// <param name="Instructions">            The text to show about it. </param>
internal sealed record DatabaseServerRefusal(EquipmentSettingFinding Finding, string Instructions)
{
    internal const string SqlServerTcp = "SqlServerTcp";
    internal const string SqlServerBrowser = "SqlServerBrowser";
    internal const string PostgreSqlListen = "PostgreSqlListen";
    internal const string PostgreSqlHba = "PostgreSqlHba";
    internal const string MySqlBind = "MySqlBind";
    internal const string MySqlHost = "MySqlHost";

    private const string DefaultInstance = "MSSQLSERVER";
    private const int ConnectionRefused = 10061;

    /// <summary>
    /// A one-second match timeout bounds the regex on a long server message; a timeout throws
    /// RegexMatchTimeoutException, which is not caught here.
    /// </summary>
    private static readonly Regex QuotedHost = new( "\"([^\"]+)\"", RegexOptions.CultureInvariant, TimeSpan.FromSeconds( 1 ) );
    private static readonly Regex SingleQuotedHost = new( "'([^']+)'", RegexOptions.CultureInvariant, TimeSpan.FromSeconds( 1 ) );
    private static readonly TimeSpan PortLookTimeout = TimeSpan.FromSeconds( 3 );

    /// <summary>
    /// Classifies a connection-test failure by the kind of database: the refusal the server
    /// gave and the setting behind it; or <c>null</c> when the failure is none of those known.
    /// </summary>
    /// <param name="failure">          The failure the driver reported. </param>
    /// <param name="endpoint">         The database the device points at. </param>
    /// <param name="user">             The account the config gives the driver, or <c>null</c>. </param>
    /// <param name="portRefused">      Whether the port just knocked at refused the connection, as
    /// <see cref="PortRefusedAsync"/> said it. </param>
    /// <param name="stationAddress">   How the station denotes itself toward the server; left as <see cref="RouteAddressToward"/>. </param>
    /// <exception cref="ArgumentNullException"> 
    /// When <paramref name="failure"/>, or <paramref name="endpoint"/> is a null reference. 
    /// </exception>
    public static DatabaseServerRefusal? Of(
        Exception                failure,
        DatabaseEndpoint         endpoint,
        string?                  user,
        bool                     portRefused,
        Func<string, string?>?   stationAddress = null)
    {
        ArgumentNullException.ThrowIfNull( failure );
        ArgumentNullException.ThrowIfNull( endpoint );

        // Callers may pass their own lookup; the default asks the operating system's route to the
        // server.
        stationAddress ??= RouteAddressToward;

        int portNumber = endpoint.EffectivePort;
        string port = portNumber.ToString( System.Globalization.CultureInfo.InvariantCulture );
        // A null user becomes empty; pg_hba then gets "" quoted by Word.
        string account = user?.Trim() ?? string.Empty;

        // An unknown database kind yields null instead of throwing, so the caller shows the raw
        // failure.
        return endpoint.Kind switch
        {
            DatabaseKind.SqlServer => SqlServer( failure, endpoint, port, portRefused ),
            DatabaseKind.PostgreSql => PostgreSql( failure, endpoint, account, port, portRefused, stationAddress ),
            DatabaseKind.MySql => MySql( failure, endpoint, account, port, portRefused, stationAddress),
            _ => null
        };
    }

    /// <summary>
    /// SQL Server: error 26 on an endpoint that names an instance and no port is the browser
    /// service not answering; a refused port on any other endpoint is TCP/IP not listening there.
    /// </summary>
    private static DatabaseServerRefusal? SqlServer(
        Exception                    failure,
        DatabaseEndpoint             endpoint,
        string                       port,
        bool                         portRefused)
    {
        // The default instance's name is used only in the text and values; it does not make the
        // endpoint browsered.
        string instance = endpoint.Instance is { Length: > 0 }
            ? endpoint.Instance
            : DefaultInstance;

        // The browser is asked only when an instance is named and no port is given; with a port,
        // or the default instance, the client goes straight to TCP, so error 26 does not apply
        // there.
        bool browsered = endpoint.Port == 0 && endpoint.Instance is { Length: > 0 };

        // Error 26 takes precedence: on a browsered endpoint a refused port is never reported as
        // TCP/IP, since the port knocked at is not the one the instance uses.
        if (browsered && IsSqlServerError26( failure ))
        {
            EquipmentSettingFinding? finding = Setting( SqlServerBrowser, new Dictionary<string, string>
                { [ nameof( DatabaseEndpoint.Instance ) ] = instance, [ nameof( DatabaseEndpoint.Server ) ] = endpoint.Server } );
            return new DatabaseServerRefusal( finding,
                $"SQL Server did not locate the instance {instance} on {endpoint.Server} " +
                $"(error 26): the SQL Server Browser service, which tells a client the port of a named instance, does not answer. " +
                $"On the server, in SQL Server Configuration Manager > SQL Server Services, start SQL Server Browser and set its Start Mode to Automatic, " +
                $"and allow UDP port 1434 in the server's firewall; or give the instance a fixed port (SQL Server Network Configuration > Protocols for {instance} > TCP/IP > IP Addresses > IPAll: TCP Port) " +
                    $"and type it in the device's Port box. Check also that TCP/IP is enabled for {instance} and that the instance name is right." );
        }

        // Only a refused port counts here; a timeout or other socket error falls through to null
        // so no TCP/IP advice is given without a clear refusal.
        if (!browsered && portRefused)
        {
            EquipmentSettingFinding? finding = Setting( SqlServerTcp, new Dictionary<string, string>
                { [ nameof( DatabaseEndpoint.Instance ) ] = instance, [ nameof( DatabaseEndpoint.Port ) ] = port,
                  [ nameof( DatabaseEndpoint.Server ) ] = endpoint.Server } );

            return new DatabaseServerRefusal( finding,
                $"SQL Server's computer {endpoint.Server} refused TCP port {port}: SQL Server does not listen there, because its service is stopped or because it is not set to. " +
                $"SQL Server Express and Developer come with TCP/IP switched off: in SQL Server Configuration Manager > " +
                    $"SQL Server Network Configuration > Protocols for {instance}, enable TCP/IP, then restart SQL Server ({instance}) under SQL Server Services. " +
                $"A named instance listens on a port of its own choosing: give it TCP Port {port} under TCP/IP > IP Addresses > IPAll, with TCP Dynamic Ports left empty, " +
                $"or leave the device's Port empty and give the instance name. Allow TCP {port} in the server's firewall." );
        }

        return null;
    }

    /// <summary>
    /// Whether a database exception in the failure's chain names error 26,
    /// instance-not-found, in its message.
    /// </summary>
    private static bool IsSqlServerError26( Exception failure )
    {
        for (Exception? exception = failure; exception != null; exception = exception.InnerException)
            if (exception is DbException &&
                ( exception.Message?.Contains( "error: 26", StringComparison.Ordinal ) ?? false ))
                return true;

        return false;
    }

    /// <summary>
    /// PostgreSQL: an authentication refused for want of a pg_hba.conf line for the
    /// station's address; and a port nothing listens on.
    /// </summary>
    private static DatabaseServerRefusal? PostgreSql(
        Exception failure,
        DatabaseEndpoint     endpoint,
        string user,
        string port,
        bool    portRefused,
        Func<string, string?> stationAddress)
    {
        PostgresException? postgres = Find<PostgresException>( failure );

        // 28000 is invalid authorization, which also covers a wrong password; only a message
        // naming pg_hba is taken as the missing-line case.
        if (postgres?.SqlState == "28000" &&
            ( postgres.MessageText?.Contains( "pg_hba", StringComparison.Ordinal ) == true ))
        {
            // Ask the server's wording first (it names the client address pg_hba notes), and
            // only when it named none fall back on asking the route: an IPv6 address
            // wants a 128-bit mask.

            string? address = HostNamedIn( postgres.MessageText, QuotedHost ) ?? stationAddress( endpoint.Server );

            // Without an address no usable line can be written, so the failure is left
            // unclassified rather than reported with a guess.
            if (address is null)
                return null;

            string line =
                string.Create( System.Globalization.CultureInfo.InvariantCulture,
                    $"host    {Word( endpoint.Database )}    {Word( user )}    {address}/{( address.Contains( ':' ) ? 128 : 32 )}    scram-sha-256" );

            EquipmentSettingFinding? finding = Setting( PostgreSqlHba, new Dictionary<string, string>
                { [ "StationAddress" ] = address, [ "Line" ] = line,
                  [ nameof( DatabaseEndpoint.Database ) ] = endpoint.Database, [ "User" ] = user },
                new[] { "Line" } );

            return new DatabaseServerRefusal( finding,
                $"PostgreSQL has no line in pg_hba.conf that lets this station ({address}) in. " +
                $"Add this line to pg_hba.conf, in the server's data directory: {line} " +
                $"Then reload the configuration (SELECT pg_reload_conf(); as a superuser, or pg_ctl reload); no restart is needed. A user whose password was stored with MD5 takes md5 in place of scram-sha-256." );
        }

        if (portRefused)
        {
            EquipmentSettingFinding? finding = Setting( PostgreSqlListen, new Dictionary<string, string>
                { [ nameof( DatabaseEndpoint.Port ) ] = port, [ nameof( DatabaseEndpoint.Server ) ] = endpoint.Server } );

            return new DatabaseServerRefusal( finding,
                $"PostgreSQL's computer {endpoint.Server} refused TCP port {port}: PostgreSQL is stopped, " +
                    $"or listens only on its own computer while listen_addresses is localhost, its default. " +
                $"In postgresql.conf, in the server's data directory, set listen_addresses = '*' and restart PostgreSQL (a reload does not apply it). " +
                $"Allow TCP {port} in the server's firewall; the next answer may then ask for a line in pg_hba.conf." );
        }

        return null;
    }

    /// <summary>A name as pg_hba.conf takes it: bare when plain, else double-quoted.</summary>
    private static string Word( string name ) =>
        name.Length > 0 && name.All( c => char.IsAsciiLetterOrDigit( c ) || c is '-' or '.' or '_' )
            ? name
            : "\"" + name.Replace( "\"", "\"\"", StringComparison.Ordinal ) + "\"";

    /// <summary>
    /// MySQL and MariaDB: error 1130, "not allowed to connect", is the client address
    /// refusal, its host named in the message; and a port nothing listens on.
    /// </summary>
    private static DatabaseServerRefusal? MySql(
        Exception                    failure,
        DatabaseEndpoint             endpoint,
        string                       user,
        string                       port,
        bool                         portRefused,
        Func<string, string?>        stationAddress)
    {
        MySqlException? mysql = Find<MySqlException>( failure );

        // 1130 is read from the server's error code, not the message text, so it holds whatever
        // language the server answers in.
        if (mysql is not null && (int) mysql.ErrorCode == 1130)
        {
            // MySQL quotes the host in single quotes, PostgreSQL in double quotes, hence the two
            // patterns.
            string? address = HostNamedIn( mysql.Message, SingleQuotedHost ) ?? stationAddress( endpoint.Server );

            if (address is null)
                return null;

            // Single quotes in the user are doubled so the account stays one SQL literal; an empty
            // user gives ''@'address'.
            string account = $"'{user.Replace( "'", "''", StringComparison.Ordinal )}'@'{address}'";

            EquipmentSettingFinding? finding = Setting( MySqlHost, new Dictionary<string, string>
                { [ "StationAddress" ] = address, [ "Account" ] = account,
                  [ nameof( DatabaseEndpoint.Database ) ] = endpoint.Database, [ "User" ] = user },
                new[] { "Account" } );

            return new DatabaseServerRefusal( finding,
                $"The server has no account for this station's address {address} (error 1130): " +
                "its users are made for other computers, often only for localhost. " +
                $"Signed in to the server as an administrator, create the account {account} with CREATE USER {account} IDENTIFIED BY 'the password'; " +
                $"and grant it what the tags need: GRANT SELECT ON `{endpoint.Database}`.* TO {account}; adding INSERT, UPDATE or EXECUTE where tags write. " +
                "No restart is needed." );
        }

        if (portRefused)
        {
            EquipmentSettingFinding? finding = Setting( MySqlBind, new Dictionary<string, string>
                { [ nameof( DatabaseEndpoint.Port ) ] = port, [ nameof( DatabaseEndpoint.Server ) ] = endpoint.Server } );

            return new DatabaseServerRefusal( finding,
                $"The computer {endpoint.Server} refused TCP port {port}: MySQL or MariaDB is stopped, or listens only on its own computer while bind-address is 127.0.0.1, " +
                    "as many packages set it, or while skip-networking is on. " +
                "In the server's configuration file (my.cnf, my.ini or a file under mysql.conf.d or mariadb.conf.d), in the [mysqld] section, set bind-address = 0.0.0.0 (or remove the line) and remove skip-networking, " +
                    $"then restart the server. Allow TCP {port} in the server's firewall." );
        }

        return null;
    }

    /// <summary>The finding with the values its ID's message shows the operator.</summary>
    /// <param name="facts"> The keys of the values the finding was judged from; absent: none. </param>
    private static EquipmentSettingFinding Setting( string setting, Dictionary<string, string> values, IReadOnlyList<string>? facts = null ) =>
        new( DriverKind.Database, setting, Array.Empty<EquipmentSettingSubject>() ) { Values = values, Facts = facts ?? Array.Empty<string>() };

    /// <summary>
    /// Whether the server refused the connection: the failure's own exceptions say so, or
    /// a knock at the endpoint's port is refused.
    /// </summary>
    public static async Task<bool> PortRefusedAsync( Exception failure, DatabaseEndpoint endpoint, CancellationToken cancellationToken )
    {
        if (RefusedInAnswer( failure ))
            return true;

        // The knock is only made when the exception chain said nothing; it costs up to
        // PortLookTimeout, three seconds.
        System.Net.Sockets.SocketError? answer =
            await VelnovanDataPorts.IsClosedAsync( endpoint.Server, endpoint.EffectivePort, PortLookTimeout, cancellationToken ).ConfigureAwait( false );

        return answer == System.Net.Sockets.SocketError.ConnectionRefused;
    }

    /// <summary>
    /// Whether the failure's exception chain names a refused connection: a socket or Win32
    /// error 10061, or a SqlException carrying error 10061.
    /// </summary>
    private static bool RefusedInAnswer( Exception failure )
    {
        for (Exception? exception = failure; exception != null; exception = exception.InnerException)
        {
            if (exception is System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.ConnectionRefused } or
                System.ComponentModel.Win32Exception { NativeErrorCode: ConnectionRefused } )
                return true;

            // SqlClient wraps the socket error in a SqlError numbered 10061 rather than always
            // keeping an inner SocketException.
            if (exception is SqlException sql && sql.Errors.Cast<SqlError>().Any( error => error.Number == ConnectionRefused ))
                return true;
        }

        return false;
    }

    /// <summary>The first exception of the wanted type in the chain.</summary>
    private static T? Find<T>( Exception failure ) where T : Exception
    {
        for (Exception? exception = failure; exception != null; exception = exception.InnerException)
            if (exception is T wanted)
                return wanted;

        return null;
    }

    /// <summary>
    /// The first quoted IP address in a server's message, an IPv4-mapped one in its IPv4
    /// form; or <c>null</c>.
    /// </summary>
    private static string? HostNamedIn( string? message, Regex quoted )
    {
        if (string.IsNullOrEmpty( message ))
            return null;

        // Quoted parts that are not IP addresses, such as a user or database name, are skipped;
        // the first that parses wins.
        foreach (Match match in quoted.Matches( message ))
            if (System.Net.IPAddress.TryParse( match.Groups[ 1 ].Value, out System.Net.IPAddress? address ))
                return ( address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address ).ToString();

        return null;
    }

    /// <summary>
    /// The local address the route to the server leaves from: connecting a UDP socket sends
    /// nothing, yet it picks that address; or <c>null</c>, the server not parsing or
    /// resolving, or no route being.
    /// </summary>
    internal static string? RouteAddressToward( string server )
    {
        try
        {
            System.Net.IPAddress? destination =
                System.Net.IPAddress.TryParse( server, out System.Net.IPAddress? literal )
                    ? literal
                    : System.Net.Dns.GetHostAddresses( server ).FirstOrDefault( address => address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork )
                      ?? System.Net.Dns.GetHostAddresses( server ).FirstOrDefault();

            if (destination is null)
                return null;

            using System.Net.Sockets.Socket socket = new( destination.AddressFamily, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp );

            // Connecting a datagram socket sends no packet; it only makes the OS choose the route
            // and so the local address. Port 9 is never contacted.
            socket.Connect( new System.Net.IPEndPoint( destination, 9 ) );

            return ( socket.LocalEndPoint as System.Net.IPEndPoint )?.Address.ToString();
        }
        catch (Exception exception) when (exception is System.Net.Sockets.SocketException or ArgumentException)
        {
            return null;
        }
    }
}
