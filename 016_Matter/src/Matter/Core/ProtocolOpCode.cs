namespace Matter.Core;

/// <summary>
/// The protocol opcodes the controller sends and expects: the Secure Channel protocol's (0x0000; Matter Core spec
/// §4.11.1) and the Interaction Model's (0x0001; §10.2.1). Their values do not overlap.
/// </summary>
public enum ProtocolOpCode : byte
{
    StatusResponse = 0x01,
    ReadRequest = 0x02,
    ReportData = 0x05,
    WriteRequest = 0x06,
    WriteResponse = 0x07,
    InvokeRequest = 0x08,
    InvokeResponse = 0x09,
    Acknowledgement = 0x10,
    CASESigma1 = 0x30,
    CASESigma2 = 0x31,
    CASESigma3 = 0x32,
    StatusReport = 0x40,
}
