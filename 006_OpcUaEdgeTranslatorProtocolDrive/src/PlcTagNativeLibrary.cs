namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

using libplctag.NativeImport;
using System;

internal static class PlcTagNativeLibrary
{
    /// <summary>
    /// This runs once, on first use of the class. That is why each tag constructor first calls the
    /// empty UseShippedLibrary.
    /// </summary>
    static PlcTagNativeLibrary()
    {
        // A library built for this deployment host is shipped beside the application, so the wrapper is told not to replace it
        // with the copy built for some other runtime the first time it loads.
        try
        {
            // If this setting throws InvalidOperationException, it is left unchanged and type
            // initialisation still succeeds.
            plctag.ForceExtractLibrary = false;
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Uses the native driver the deployment ships rather than the one any runtime could unpack, so the driver does not
    /// depend on which runtimes were already installed on the machine.
    /// </summary>
    internal static void UseShippedLibrary()
    {
    }
}
