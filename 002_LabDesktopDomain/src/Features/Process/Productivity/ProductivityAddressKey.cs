/*
 * Builds deterministic string keys for outputs and procedures by hashing the id together with a
 * normalized unit.
 */
using System.Security.Cryptography;
using System.Text;

namespace Lab.Desktop.Domain.Features.Process.Productivity;

public static class ProductivityAddressKey
{
    public static string Output(Guid sourceId, string outputUnit) => Build("Output", sourceId, outputUnit);
    public static string Procedure(Guid procedureId, string outputUnit) => Build("Procedure", procedureId, outputUnit);

    private static string Build(string prefix, Guid id, string outputUnit)
    {
        // A null unit counts as empty, and trimming plus upper-casing makes " kg" and "KG" produce
        // the same key.
        var unit = (outputUnit ?? string.Empty).Trim().ToUpperInvariant();
        var seed = $"{id:N}|{unit}";
        // The key is the first 16 hex characters of the SHA-256, lower-cased.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(seed)))[..16].ToLowerInvariant();
        return prefix + "_" + hash;
    }
}
