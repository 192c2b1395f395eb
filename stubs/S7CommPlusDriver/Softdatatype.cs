// Stand-in for S7CommPlusDriver: the S7CommPlus wire type ids (softdatatypes) and their names.
namespace S7CommPlusDriver;

public static class Softdatatype
{
    /// <summary>
    /// Only these type ids are defined in this stub. The driver's Softdatatype class also defines
    /// ids that are missing here, such as S7COMMP_SOFTDATATYPE_VOID (0). A lookup in Types for
    /// those ids finds nothing here.
    /// </summary>
    public const uint S7COMMP_SOFTDATATYPE_BOOL = 1;
    public const uint S7COMMP_SOFTDATATYPE_BYTE = 2;
    public const uint S7COMMP_SOFTDATATYPE_CHAR = 3;
    public const uint S7COMMP_SOFTDATATYPE_WORD = 4;
    public const uint S7COMMP_SOFTDATATYPE_INT = 5;
    public const uint S7COMMP_SOFTDATATYPE_DWORD = 6;
    public const uint S7COMMP_SOFTDATATYPE_DINT = 7;
    public const uint S7COMMP_SOFTDATATYPE_REAL = 8;
    public const uint S7COMMP_SOFTDATATYPE_DATE = 9;
    public const uint S7COMMP_SOFTDATATYPE_TIMEOFDAY = 10;
    public const uint S7COMMP_SOFTDATATYPE_TIME = 11;
    public const uint S7COMMP_SOFTDATATYPE_S5TIME = 12;
    public const uint S7COMMP_SOFTDATATYPE_DATEANDTIME = 14;
    public const uint S7COMMP_SOFTDATATYPE_STRING = 19;
    public const uint S7COMMP_SOFTDATATYPE_COUNTER = 28;
    public const uint S7COMMP_SOFTDATATYPE_TIMER = 29;
    public const uint S7COMMP_SOFTDATATYPE_BBOOL = 40;
    public const uint S7COMMP_SOFTDATATYPE_LREAL = 48;
    public const uint S7COMMP_SOFTDATATYPE_ULINT = 49;
    public const uint S7COMMP_SOFTDATATYPE_LINT = 50;
    public const uint S7COMMP_SOFTDATATYPE_LWORD = 51;
    public const uint S7COMMP_SOFTDATATYPE_USINT = 52;
    public const uint S7COMMP_SOFTDATATYPE_UINT = 53;
    public const uint S7COMMP_SOFTDATATYPE_UDINT = 54;
    public const uint S7COMMP_SOFTDATATYPE_SINT = 55;
    public const uint S7COMMP_SOFTDATATYPE_WCHAR = 61;
    public const uint S7COMMP_SOFTDATATYPE_WSTRING = 62;
    public const uint S7COMMP_SOFTDATATYPE_LTIME = 64;
    public const uint S7COMMP_SOFTDATATYPE_LTOD = 65;
    public const uint S7COMMP_SOFTDATATYPE_LDT = 66;
    public const uint S7COMMP_SOFTDATATYPE_DTL = 67;

    /// <summary>The name each type goes by in the engineering tool.</summary>
    public static readonly Dictionary<uint, string> Types = new()
    {
        [S7COMMP_SOFTDATATYPE_BOOL] = "Bool",
        [S7COMMP_SOFTDATATYPE_BYTE] = "Byte",
        [S7COMMP_SOFTDATATYPE_CHAR] = "Char",
        [S7COMMP_SOFTDATATYPE_WORD] = "Word",
        [S7COMMP_SOFTDATATYPE_INT] = "Int",
        [S7COMMP_SOFTDATATYPE_DWORD] = "DWord",
        [S7COMMP_SOFTDATATYPE_DINT] = "DInt",
        [S7COMMP_SOFTDATATYPE_REAL] = "Real",
        [S7COMMP_SOFTDATATYPE_DATE] = "Date",
        [S7COMMP_SOFTDATATYPE_TIMEOFDAY] = "Time_Of_Day",
        [S7COMMP_SOFTDATATYPE_TIME] = "Time",
        [S7COMMP_SOFTDATATYPE_S5TIME] = "S5Time",
        [S7COMMP_SOFTDATATYPE_DATEANDTIME] = "Date_And_Time",
        [S7COMMP_SOFTDATATYPE_STRING] = "String",
        [S7COMMP_SOFTDATATYPE_COUNTER] = "Counter",
        [S7COMMP_SOFTDATATYPE_TIMER] = "Timer",
        [S7COMMP_SOFTDATATYPE_BBOOL] = "BBool",
        [S7COMMP_SOFTDATATYPE_LREAL] = "LReal",
        [S7COMMP_SOFTDATATYPE_ULINT] = "ULInt",
        [S7COMMP_SOFTDATATYPE_LINT] = "LInt",
        [S7COMMP_SOFTDATATYPE_LWORD] = "LWord",
        [S7COMMP_SOFTDATATYPE_USINT] = "USInt",
        [S7COMMP_SOFTDATATYPE_UINT] = "UInt",
        [S7COMMP_SOFTDATATYPE_UDINT] = "UDInt",
        [S7COMMP_SOFTDATATYPE_SINT] = "SInt",
        [S7COMMP_SOFTDATATYPE_WCHAR] = "WChar",
        [S7COMMP_SOFTDATATYPE_WSTRING] = "WString",
        [S7COMMP_SOFTDATATYPE_LTIME] = "LTime",
        [S7COMMP_SOFTDATATYPE_LTOD] = "LTOD",
        [S7COMMP_SOFTDATATYPE_LDT] = "LDT",
        [S7COMMP_SOFTDATATYPE_DTL] = "DTL",
    };
}
