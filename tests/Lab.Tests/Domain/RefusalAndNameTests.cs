/*
 * Checks two domain pieces. A connector refusal built from a reason and its values becomes the
 * message of an ArgumentException subtype, and that exception keeps the very same refusal object.
 * Dotted database names split into parts, with square-bracket quoting, trimmed whitespace and a
 * limit on the number of parts.
 */
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Tests.Domain;

public class RefusalAndNameTests
{
    [Fact]
    public void A_refusal_renders_its_values_into_its_sentence_and_the_exception_carries_it()
    {
        var refusal = ConnectorRefusal.For(ConnectorRefusalReason.PortOutOfRange, 1, 65535);
        var exception = new ConnectorInputRefusalException(refusal);
        Assert.Equal("Port must be between 1 and 65535.", exception.Message);
        Assert.IsAssignableFrom<ArgumentException>(exception);
        Assert.Same(refusal, exception.Refusal);
    }

    [Theory]
    [InlineData("dbo.[My Table]", 2, true, "My Table", true)]
    [InlineData(" dbo . t ", 2, true, "t", false)]
    [InlineData("a.b.c", 2, false, null, false)]
    [InlineData("[open", 2, false, null, false)]
    public void Dotted_database_names_parse_into_parts(string text, int maximumParts, bool ok, string? last, bool quoted)
    {
        // With a limit of two parts, "a.b.c" fails, and so does an unclosed bracket; name is read
        // only after a success.
        Assert.Equal(ok, DatabaseObjectName.TryParse(text, maximumParts, out var name));
        if (!ok) return;
        Assert.Equal(last, name!.Last.Text);
        Assert.Equal(quoted, name.Last.IsQuoted);
    }
}
