using Microsoft.Win32;
using System.IO;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>Reads the Windows classic COM registration, in the 32-bit view.</summary>
internal sealed class WindowsComRegistry : IComRegistry
{
    /// <summary>
    /// The 32-bit view is opened on every call, so each answer reflects the registration as it
    /// stands now.
    /// </summary>
    public bool HasKey(string subKey)
    {
        using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32);
        using RegistryKey? key = root.OpenSubKey(subKey);
        return key != null;
    }

    public string? Value(string subKey, string valueName)
    {
        using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32);
        using RegistryKey? key = root.OpenSubKey(subKey);
        // A value of a type other than text, such as a number, reads as null, just as an absent
        // one does.
        return key?.GetValue(valueName) as string;
    }

    /// <summary>Tests the existence of a file, reading nothing of it.</summary>
    public bool FileExists(string path) => File.Exists(path);
}
