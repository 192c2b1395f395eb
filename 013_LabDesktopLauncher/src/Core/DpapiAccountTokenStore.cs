using System.Security.Cryptography;
using System.Text.Json;
using Lab.Desktop.Domain.Features.Account;
using Lab.Desktop.Domain.Features.Account.Abstractions;
using Lab.Desktop.Domain.Features.Licensing;
using Lab.Desktop.Domain.Repository;

namespace Lab.Desktop.Launcher.Core;

/// <summary>
/// Keeps the account session's tokens and the retained station licence in the data root, encrypted for the current
/// Windows user with DPAPI. Where DPAPI is not available nothing is kept: a save answers false and a load finds
/// nothing, so the session simply does not survive a restart.
/// </summary>
internal sealed class DpapiAccountTokenStore : IAccountTokenStore
{
    private static readonly byte[] Entropy = "Lab.Desktop.Account"u8.ToArray();

    private readonly string _tokensPath;
    private readonly string _licensePath;

    public DpapiAccountTokenStore(IAppPaths paths)
    {
        _tokensPath = Path.Combine(paths.DataRoot, "account.dat");
        _licensePath = Path.Combine(paths.DataRoot, "station-license.dat");
    }

    public AccountTokens? Load() => Read<AccountTokens>(_tokensPath);

    public bool Save(AccountTokens tokens) => Write(_tokensPath, tokens);

    public void Clear() => Delete(_tokensPath);

    public SignedStationLicense? LoadRetainedLicense() => Read<SignedStationLicense>(_licensePath);

    public void SaveRetainedLicense(SignedStationLicense license) => Write(_licensePath, license);

    public void ClearRetainedLicense() => Delete(_licensePath);

    private static T? Read<T>(string path) where T : class
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(path))
        {
            return null;
        }

        try
        {
            byte[] clear = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<T>(clear);
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException or IOException)
        {
            // Another user's file, a damaged one or an unreadable one counts as nothing kept.
            return null;
        }
    }

    private static bool Write<T>(string path, T value)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            byte[] sealedBytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(value), Entropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, sealedBytes);
            return true;
        }
        catch (Exception exception) when (exception is CryptographicException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static void Delete(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
