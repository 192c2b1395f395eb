namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>How a file's content is laid out.</summary>
public enum FileContentFormat
{
    /// <summary>
    /// Delimited is the default layout of a file.
    /// </summary>
    Delimited,
    Text,
    Json,
    Xml
}

/// <summary>What a number in a file separates its decimals with.</summary>
public enum FileDecimalSeparator
{
    /// <summary>
    /// Automatic, the default, leaves the decimal separator to be found from the file.
    /// </summary>
    Automatic,
    Point,
    Comma
}

/// <summary>Everything wrong with how one tag reads or writes a file.</summary>
public enum FileTagFault
{
    None,
    ColumnRequired,
    ColumnNumberOutOfRange,
    ColumnNameNeedsHeader,
    RowNumberOutOfRange,
    KeyColumnRequired,
    MatchTextRequired,
    PathRequired,
    JsonPathInvalid,
    XmlPathInvalid,
    StartOutOfRange,
    LengthOutOfRange,
    SeparatorRequired,
    SeparatorUnreadable,
    FieldOutOfRange,
    PatternRequired,
    PatternInvalid,
    /// <summary>
    /// A regular expression that does not capture exactly one group.
    /// </summary>
    PatternNeedsOneGroup,
    /// <summary>
    /// A value type that the tag's source cannot give.
    /// </summary>
    TypeNotForSource,
    WritesNotAllowed,
    SourceNotWritable,
    TemplateInvalid,
    TemplateNeedsValue,
    /// <summary>
    /// A write template with a line break, which would spill one value over more lines.
    /// </summary>
    TemplateHasLineBreak
}

/// <summary>What a tag takes from a file: a value in it, the whole of it, or a fact about the file itself.</summary>
public enum FileTagSource
{
    /// <summary>
    /// Value is the default, so a tag reads a value in the file unless told otherwise.
    /// </summary>
    Value,
    WholeFile,
    Exists,
    Size,
    Modified,
    Name,
    Lines
}
