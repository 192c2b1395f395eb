// Stands in for the OPC UA .NET SDK: the application configuration, endpoint descriptions,
// user identities and the Opc.Ua.Configuration application instance that loads a configuration
// and starts a server.
using System.Globalization;
using System.Xml.Linq;

namespace Opc.Ua
{
    public enum ApplicationType
    {
        Server = 0,
        Client = 1,
        ClientAndServer = 2,
        DiscoveryServer = 3,
    }

    public enum MessageSecurityMode
    {
        Invalid = 0,
        None = 1,
        Sign = 2,
        SignAndEncrypt = 3,
    }

    public static class SecurityPolicies
    {
        public const string None = "http://opcfoundation.org/UA/SecurityPolicy#None";
        public const string Basic256Sha256 = "http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256";
    }

    public class StringCollection : List<string>
    {
        public StringCollection() { }
        public StringCollection(IEnumerable<string> collection) : base(collection) { }
    }

    /// <summary>Everything an OPC UA application is configured with.</summary>
    public class ApplicationConfiguration
    {
        public string ApplicationName { get; set; } = string.Empty;
        public string ApplicationUri { get; set; } = string.Empty;
        public string ProductUri { get; set; } = string.Empty;
        public ApplicationType ApplicationType { get; set; }
        public SecurityConfiguration SecurityConfiguration { get; set; } = new();
        public ServerConfiguration ServerConfiguration { get; set; } = new();
        public CertificateValidator? CertificateValidator { get; set; }
    }

    /// <summary>The application's certificates and the stores of trusted and rejected ones.</summary>
    public class SecurityConfiguration
    {
        public CertificateIdentifierCollection ApplicationCertificates { get; set; } = [];
        public CertificateTrustList TrustedPeerCertificates { get; set; } = new();
        public CertificateTrustList TrustedIssuerCertificates { get; set; } = new();
        public CertificateStoreIdentifier RejectedCertificateStore { get; set; } = new();
        public bool AutoAcceptUntrustedCertificates { get; set; }
    }

    public class ServerBaseConfiguration
    {
        public StringCollection BaseAddresses { get; set; } = [];
        public StringCollection AlternateBaseAddresses { get; set; } = [];
    }

    /// <summary>The addresses a server listens at.</summary>
    public class ServerConfiguration : ServerBaseConfiguration
    {
        /// <summary>When true (the default) the server also offers an endpoint without security.</summary>
        public bool AllowUnsecuredEndpoint { get; set; } = true;
    }

    /// <summary>Describes one application to discovery.</summary>
    public class ApplicationDescription
    {
        public string ApplicationUri { get; set; } = string.Empty;
        public string ProductUri { get; set; } = string.Empty;
        public LocalizedText ApplicationName { get; set; } = new(string.Empty);
        public ApplicationType ApplicationType { get; set; }
        public StringCollection DiscoveryUrls { get; set; } = [];
    }

    public class ApplicationDescriptionCollection : List<ApplicationDescription>
    {
        public ApplicationDescriptionCollection() { }
        public ApplicationDescriptionCollection(IEnumerable<ApplicationDescription> collection) : base(collection) { }
    }

    /// <summary>One way of reaching a server: its URL, security and certificate.</summary>
    public class EndpointDescription
    {
        public string EndpointUrl { get; set; } = string.Empty;
        public ApplicationDescription Server { get; set; } = new();
        public byte[]? ServerCertificate { get; set; }
        public MessageSecurityMode SecurityMode { get; set; }
        public string SecurityPolicyUri { get; set; } = string.Empty;
        public byte SecurityLevel { get; set; }

        internal EndpointDescription CopyFor(string endpointUrl) => new()
        {
            EndpointUrl = endpointUrl,
            Server = Server,
            ServerCertificate = ServerCertificate,
            SecurityMode = SecurityMode,
            SecurityPolicyUri = SecurityPolicyUri,
            SecurityLevel = SecurityLevel,
        };
    }

    public class EndpointDescriptionCollection : List<EndpointDescription>
    {
        public EndpointDescriptionCollection() { }
        public EndpointDescriptionCollection(IEnumerable<EndpointDescription> collection) : base(collection) { }
    }

    /// <summary>The transport settings used on an endpoint.</summary>
    public class EndpointConfiguration
    {
        public int OperationTimeout { get; set; } = 120000;

        /// <summary>
        /// The configuration argument is ignored and the defaults always come back; the SDK's
        /// Create copies the operation timeout and message limits from the configuration's
        /// transport quotas.
        /// </summary>
        public static EndpointConfiguration Create(ApplicationConfiguration? applicationConfiguration) => new();
    }

    public class ConfiguredEndpointCollection : List<ConfiguredEndpoint>
    {
    }

    /// <summary>An endpoint chosen by a client, with its transport settings.</summary>
    public class ConfiguredEndpoint
    {
        public ConfiguredEndpoint(ConfiguredEndpointCollection? collection, EndpointDescription description, EndpointConfiguration? configuration)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            Configuration = configuration ?? new EndpointConfiguration();
        }

        public EndpointDescription Description { get; }
        public EndpointConfiguration Configuration { get; }
        public Uri EndpointUrl => new(Description.EndpointUrl);
    }

    /// <summary>The token a client offers to say who it is.</summary>
    public class UserIdentityToken
    {
        public string? PolicyId { get; set; }
    }

    public class AnonymousIdentityToken : UserIdentityToken
    {
    }

    public class UserNameIdentityToken : UserIdentityToken
    {
        public string UserName { get; set; } = string.Empty;

        /// <summary>The password as the server sees it once the channel has carried it.</summary>
        public byte[]? DecryptedPassword { get; set; }
    }

    /// <summary>A user a session runs as.</summary>
    public interface IUserIdentity
    {
        string DisplayName { get; }
        UserIdentityToken GetIdentityToken();
    }

    public class UserIdentity : IUserIdentity
    {
        private readonly UserIdentityToken _token;

        /// <summary>The anonymous user.</summary>
        public UserIdentity() => _token = new AnonymousIdentityToken();

        public UserIdentity(UserIdentityToken token) => _token = token ?? new AnonymousIdentityToken();

        public UserIdentity(string username, byte[] password) =>
            _token = new UserNameIdentityToken { UserName = username, DecryptedPassword = password?.ToArray() };

        public UserIdentity(string username, string password)
            : this(username, System.Text.Encoding.UTF8.GetBytes(password ?? string.Empty)) { }

        public string DisplayName => _token is UserNameIdentityToken userName ? userName.UserName : "Anonymous";

        public UserIdentityToken GetIdentityToken() => _token;

        public override string ToString() => DisplayName;
    }

    /// <summary>Loads an <see cref="ApplicationConfiguration"/> from the SDK's XML configuration file.</summary>
    internal static class ApplicationConfigurationFile
    {
        /// <summary>
        /// Only the elements named below are read, each matched by local name alone, and the file
        /// is not checked against the SDK schema. The SDK deserializes the whole file, so settings
        /// such as transport quotas or the client configuration are kept there but dropped here.
        /// </summary>
        internal static ApplicationConfiguration Load(string path, ApplicationType applicationType)
        {
            XElement root = XDocument.Load(path).Root ?? throw new ServiceResultException(StatusCodes.BadInvalidArgument, "Empty configuration file: " + path);
            var configuration = new ApplicationConfiguration
            {
                ApplicationName = Text(root, "ApplicationName") ?? string.Empty,
                ApplicationUri = Text(root, "ApplicationUri") ?? string.Empty,
                ProductUri = Text(root, "ProductUri") ?? string.Empty,
                ApplicationType = applicationType,
            };

            XElement? security = Child(root, "SecurityConfiguration");
            if (security is not null)
            {
                SecurityConfiguration target = configuration.SecurityConfiguration;
                foreach (XElement identifier in security.Descendants().Where(e => e.Name.LocalName == "CertificateIdentifier"
                             && e.Parent?.Name.LocalName is "ApplicationCertificate" or "ApplicationCertificates"))
                {
                    target.ApplicationCertificates.Add(new CertificateIdentifier
                    {
                        StoreType = Text(identifier, "StoreType") ?? "Directory",
                        StorePath = Text(identifier, "StorePath"),
                        SubjectName = Text(identifier, "SubjectName"),
                        Thumbprint = Text(identifier, "Thumbprint"),
                    });
                }
                if (Child(security, "ApplicationCertificate") is { } single && !single.Elements().Any(e => e.Name.LocalName == "CertificateIdentifier"))
                {
                    target.ApplicationCertificates.Add(new CertificateIdentifier
                    {
                        StoreType = Text(single, "StoreType") ?? "Directory",
                        StorePath = Text(single, "StorePath"),
                        SubjectName = Text(single, "SubjectName"),
                        Thumbprint = Text(single, "Thumbprint"),
                    });
                }
                target.TrustedPeerCertificates.StorePath = Text(Child(security, "TrustedPeerCertificates"), "StorePath");
                target.TrustedIssuerCertificates.StorePath = Text(Child(security, "TrustedIssuerCertificates"), "StorePath");
                target.RejectedCertificateStore.StorePath = Text(Child(security, "RejectedCertificateStore"), "StorePath");
                target.AutoAcceptUntrustedCertificates = string.Equals(Text(security, "AutoAcceptUntrustedCertificates"), "true", StringComparison.OrdinalIgnoreCase);
            }

            XElement? server = Child(root, "ServerConfiguration");
            if (server is not null)
            {
                configuration.ServerConfiguration.BaseAddresses.AddRange(Strings(Child(server, "BaseAddresses")));
                configuration.ServerConfiguration.AlternateBaseAddresses.AddRange(Strings(Child(server, "AlternateBaseAddresses")));
                XElement? policies = Child(server, "SecurityPolicies");
                if (policies is not null)
                {
                    configuration.ServerConfiguration.AllowUnsecuredEndpoint = policies.Descendants()
                        .Any(e => e.Name.LocalName == "SecurityMode" && e.Value.Trim().StartsWith("None", StringComparison.Ordinal));
                }
            }
            return configuration;
        }

        /// <summary>The configuration used when no file exists: one endpoint on port 4840 and stores under "pki".</summary>
        internal static ApplicationConfiguration Default(string applicationName, ApplicationType applicationType)
        {
            string host = System.Net.Dns.GetHostName();
            var configuration = new ApplicationConfiguration
            {
                ApplicationName = applicationName,
                ApplicationUri = "urn:" + host + ":" + applicationName,
                ApplicationType = applicationType,
            };
            configuration.SecurityConfiguration.ApplicationCertificates.Add(new CertificateIdentifier
            {
                StorePath = Path.Combine("pki", "own"),
                SubjectName = "CN=" + applicationName,
            });
            configuration.SecurityConfiguration.TrustedPeerCertificates.StorePath = Path.Combine("pki", "trusted");
            configuration.SecurityConfiguration.TrustedIssuerCertificates.StorePath = Path.Combine("pki", "issuer");
            configuration.SecurityConfiguration.RejectedCertificateStore.StorePath = Path.Combine("pki", "rejected");
            configuration.ServerConfiguration.BaseAddresses.Add(string.Format(CultureInfo.InvariantCulture, "opc.tcp://{0}:4840/", host));
            return configuration;
        }

        private static XElement? Child(XElement? parent, string localName) =>
            parent?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);

        private static string? Text(XElement? parent, string localName) =>
            Child(parent, localName)?.Value.Trim() is { Length: > 0 } text ? text : null;

        private static IEnumerable<string> Strings(XElement? parent) =>
            parent?.Elements().Select(e => e.Value.Trim()).Where(v => v.Length > 0) ?? [];
    }
}

namespace Opc.Ua.Configuration
{
    /// <summary>Shows the SDK's messages to the user; the application supplies it.</summary>
    public abstract class IApplicationMessageDlg
    {
        public abstract void Message(string text, bool ask = false);
        public abstract Task<bool> ShowAsync();
    }

    /// <summary>An OPC UA application: loads its configuration and starts and stops its server.</summary>
    public class ApplicationInstance
    {
        public ApplicationInstance(ITelemetryContext? telemetry = null) { }

        public static IApplicationMessageDlg? MessageDlg { get; set; }

        public string? ApplicationName { get; set; }
        public ApplicationType ApplicationType { get; set; }

        /// <summary>The configuration is read from "&lt;ConfigSectionName&gt;.Config.xml".</summary>
        public string? ConfigSectionName { get; set; }

        public ApplicationConfiguration ApplicationConfiguration { get; set; } = null!;
        public ServerBase? Server { get; private set; }

        /// <summary>
        /// Reads "&lt;ConfigSectionName&gt;.Config.xml" from the current directory (or else the
        /// application directory). Without a file a default configuration is used; unless
        /// <paramref name="silent"/>, the message dialog is told so.
        /// </summary>
        public async ValueTask<ApplicationConfiguration> LoadApplicationConfigurationAsync(bool silent, CancellationToken ct = default)
        {
            string section = ConfigSectionName ?? ApplicationName ?? "Opc.Ua";
            string fileName = section + ".Config.xml";
            string? path = new[] { Path.Combine(Directory.GetCurrentDirectory(), fileName), Path.Combine(AppContext.BaseDirectory, fileName) }
                .FirstOrDefault(File.Exists);

            ApplicationConfiguration configuration;
            if (path is not null)
            {
                configuration = ApplicationConfigurationFile.Load(path, ApplicationType);
            }
            else
            {
                configuration = ApplicationConfigurationFile.Default(ApplicationName ?? section, ApplicationType);
                if (!silent && MessageDlg is { } dialog)
                {
                    dialog.Message("The configuration file " + fileName + " was not found; the default configuration is used.");
                    await dialog.ShowAsync().ConfigureAwait(false);
                }
            }

            if (!string.IsNullOrEmpty(ApplicationName) && string.IsNullOrEmpty(configuration.ApplicationName))
                configuration.ApplicationName = ApplicationName;
            ApplicationConfiguration = configuration;
            return configuration;
        }

        /// <summary>Starts the server on the loaded configuration; it then answers at its base addresses.</summary>
        public async Task StartAsync(ServerBase server)
        {
            ArgumentNullException.ThrowIfNull(server);
            if (ApplicationConfiguration is null)
                throw new InvalidOperationException("The application configuration is not loaded.");
            await server.StartAsync(ApplicationConfiguration).ConfigureAwait(false);
            Server = server;
        }

        public async ValueTask StopAsync()
        {
            ServerBase? server = Server;
            Server = null;
            if (server is not null)
                await server.StopAsync().ConfigureAwait(false);
        }
    }
}
