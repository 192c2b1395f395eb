using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using Lab.Desktop.Application.Shell;
using Newtonsoft.Json;

namespace Matter.Core;

/// <summary>
/// This station's Matter Fabric (Matter Core spec §2.5.1): its ids, its root of trust, the epoch key
/// its identity protection key comes from, and the nodes commissioned into it with their last known
/// addresses. It is kept as JSON beside the station's data.
/// </summary>
public sealed class Fabric
{
    private readonly SemaphoreSlim _saveTurn = new(1, 1);

    public ulong FabricId { get; set; }

    /// <summary>The node id of this station in the Fabric.</summary>
    public ulong RootNodeId { get; set; }

    /// <summary>The epoch key of the Fabric's identity protection key, as commissioning hands it to the nodes.</summary>
    public byte[] IpkEpochKey { get; set; } = [];

    public CertificateAuthority CA { get; set; } = new();

    /// <summary>The commissioned nodes, by their node id in 16 hex digits.</summary>
    public Dictionary<string, Node> Nodes { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Where the Fabric is saved; null keeps it in memory only.</summary>
    [JsonIgnore]
    internal string? FilePath { get; set; }

    /// <summary>
    /// The compressed fabric id (§4.3.2.2): 8 bytes derived with HKDF from the root public key (without
    /// its 0x04 prefix), salted with the fabric id in big-endian, under "CompressedFabric".
    /// </summary>
    [JsonIgnore]
    public byte[] CompressedFabricId
    {
        get
        {
            var rootPublicKey = CA.GenerateUncompressed65ByteKey(CA.RootKeyPair);
            var salt = new byte[8];
            BinaryPrimitives.WriteUInt64BigEndian(salt, FabricId);
            var compressed = new byte[8];
            HKDF.DeriveKey(HashAlgorithmName.SHA256, rootPublicKey.AsSpan(1), compressed, salt, "CompressedFabric"u8);
            return compressed;
        }
    }

    /// <summary>The operational identity protection key (§4.17.2): the epoch key derived under "GroupKey v1.0", salted with the compressed fabric id.</summary>
    [JsonIgnore]
    public byte[] OperationalIPK
    {
        get
        {
            var key = new byte[CaseCrypto.KeyLength];
            HKDF.DeriveKey(HashAlgorithmName.SHA256, IpkEpochKey, key, CompressedFabricId, "GroupKey v1.0"u8);
            return key;
        }
    }

    /// <summary>The Fabric file of the station's data root.</summary>
    internal static string DefaultPath => Path.Combine(
        DataRootOverride.Resolve() ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "matter", "fabric.json");

    /// <summary>The saved Fabric, or a new one (saved on its first change) when none was saved.</summary>
    public static Fabric Load() => Load(DefaultPath);

    internal static Fabric Load(string? path)
    {
        Fabric fabric;
        if (path != null && File.Exists(path))
        {
            fabric = JsonConvert.DeserializeObject<Fabric>(File.ReadAllText(path))
                     ?? throw new JsonSerializationException($"The Matter Fabric file {path} is empty.");
        }
        else
        {
            fabric = Create();
        }

        fabric.FilePath = path;
        return fabric;
    }

    /// <summary>A new Fabric with random ids, a fresh root key and a fresh epoch key.</summary>
    internal static Fabric Create() => new()
    {
        FabricId = RandomId(),
        RootNodeId = RandomId(),
        IpkEpochKey = RandomNumberGenerator.GetBytes(CaseCrypto.KeyLength),
        CA = CertificateAuthority.Create(),
    };

    /// <summary>Writes the Fabric to its file, one save at a time; a Fabric without a file stays in memory.</summary>
    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        if (FilePath == null)
        {
            return;
        }

        await _saveTurn.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var temporary = FilePath + ".tmp";
            await File.WriteAllTextAsync(temporary, JsonConvert.SerializeObject(this, Formatting.Indented), cancellationToken)
                .ConfigureAwait(false);
            File.Move(temporary, FilePath, true);
        }
        finally
        {
            _saveTurn.Release();
        }
    }

    /// <summary>
    /// Records the address a node announced; <paramref name="nodeId"/> is its id in hex. True when a
    /// node of the Fabric changed.
    /// </summary>
    public bool UpdateNodeWithIPAddress(string nodeId, string ipAddress, ushort port)
    {
        if (!ulong.TryParse(nodeId, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var id))
        {
            return false;
        }

        var node = Nodes.Values.FirstOrDefault(candidate => candidate.NodeId == id);
        if (node == null || (node.LastKnownIpAddress == ipAddress && node.LastKnownPort == port))
        {
            return false;
        }

        node.LastKnownIpAddress = ipAddress;
        node.LastKnownPort = port;
        return true;
    }

    /// <summary>Adds a commissioned node to the Fabric, under its id.</summary>
    internal void AddNode(Node node)
    {
        ArgumentNullException.ThrowIfNull(node);
        Nodes[node.NodeId.ToString("X16", CultureInfo.InvariantCulture)] = node;
    }

    private static ulong RandomId()
    {
        ulong id;
        do
        {
            id = BinaryPrimitives.ReadUInt64BigEndian(RandomNumberGenerator.GetBytes(8)) & 0x7fffffffffffffff;
        }
        while (id == 0);

        return id;
    }
}
