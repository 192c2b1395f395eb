// Stand-in for the MCProtocol library (namespace MCProtocol.Mitsubishi): the PLC device types the
// 017 driver names, each valued with its MC protocol binary device code. The driver's own client
// (its IMitsubishiClient implementation) speaks the frames, so no client is declared here.
namespace MCProtocol.Mitsubishi
{
    public enum PlcDeviceType
    {
        X = 0x9C,   // input
        Y = 0x9D,   // output
        M = 0x90,   // internal relay
        L = 0x92,   // latch relay
        F = 0x93,   // annunciator
        V = 0x94,   // edge relay
        S = 0x98,   // step relay
        B = 0xA0,   // link relay
        SB = 0xA1,  // link special relay
        DX = 0xA2,  // direct input
        DY = 0xA3,  // direct output
        TC = 0xC0,  // timer coil
        TS = 0xC1,  // timer contact
        CC = 0xC3,  // counter coil
        CS = 0xC4,  // counter contact
        SC = 0xC6,  // retentive timer coil
        SS = 0xC7,  // retentive timer contact
        D = 0xA8,   // data register
        W = 0xB4,   // link register
        R = 0xAF,   // file register
        ZR = 0xB0,  // file register (serial numbers)
        SD = 0xA9,  // special register
        SW = 0xB5,  // link special register
        TN = 0xC2,  // timer current value
        SN = 0xC8,  // retentive timer current value
        CN = 0xC5,  // counter current value
        Z = 0xCC,   // index register
    }
}
