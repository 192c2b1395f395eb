/*
 * Declares the VISA calls ScpiVisaChannel makes, so a test can stand in for the native library.
 * Each call returns a status, which VisaConstants.IsError treats as an error when negative, and
 * hands its results back through out parameters.
 */
namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>The VISA functions the driver calls, behind a seam a test can replace.</summary>
internal interface IVisaLibrary
{
    int OpenDefaultResourceManager(out uint resourceManager);

    int FindResources(uint resourceManager, string expression, out uint findList, out uint count, out string first);

    int FindNext(uint findList, out string next);

    int Open(uint resourceManager, string resource, uint accessMode, uint openTimeoutMs, out uint session);

    int Close(uint handle);

    int SetAttribute(uint session, uint attribute, ulong value);

    int Write(uint session, ReadOnlySpan<byte> bytes, out uint written);

    int Read(uint session, Span<byte> buffer, out uint read);

    int Clear(uint session);

    string Describe(uint handle, int status);
}
