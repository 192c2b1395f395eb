namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>How a Siemens tag is reached: by its address, or by its symbolic name.</summary>
public enum S7Access
{
    /// <summary>
    /// ByAddress is the default way a tag is reached.
    /// </summary>
    ByAddress,
    ByName
}

/// <summary>Which string type a Siemens text tag is held in.</summary>
public enum S7StringType
{
    String,
    WString
}

/// <summary>The memory area a Siemens address names.</summary>
public enum S7TargetArea
{
    /// <summary>
    /// DataBlock is the default area.
    /// </summary>
    DataBlock,
    Merker,
    ProcessInput,
    ProcessOutput,
    Timer,
    Counter
}
