/*
 * Checks TagMassEdit, which applies one edit to the edited row and then to the rows ticked for
 * editing, and ChannelNode.ToTag, which turns a table row back into a tag.
 */
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Tests.Connector;

/// <summary>The tag table's mass edit: which rows one edit reaches, in which order, and when the ticks clear.</summary>
public sealed class TagMassEditTests
{
    /// <summary>
    /// All rows share one device and one address; only the tag names differ.
    /// </summary>
    private static List<ChannelNode> Rows(params string[] names)
    {
        var device = new Device { Name = "Pump", DriverKind = DriverKind.ModbusTcp };
        return names.Select(name => new ChannelNode(device, new Tag { Name = name, Address = "40001" })).ToList();
    }

    [Fact]
    public void An_edit_reaches_the_edited_row_first_then_each_ticked_row_once_and_clears_the_ticks()
    {
        var rows = Rows("A", "B", "C", "D");
        // B, C and D are ticked, and C is also the row being edited.
        rows[1].IsSelectedForEdit = rows[2].IsSelectedForEdit = rows[3].IsSelectedForEdit = true;
        var written = new List<string>();

        var carried = TagMassEdit.Apply(rows, rows[2], row => written.Add(row.Name));

        // C is written first, then B and D in table order. C is ticked but written only once, and
        // the count of 2 covers just the other ticked rows.
        Assert.Equal(["C", "B", "D"], written);
        Assert.Equal(2, carried);
        Assert.Equal(0, TagMassEdit.TickedCount(rows));
    }

    [Fact]
    public void A_failing_write_leaves_the_ticks_for_another_attempt()
    {
        var rows = Rows("A", "B");
        rows[1].IsSelectedForEdit = true;

        // The write throws on the edited row, so the exception reaches the caller before any
        // ticked row is touched.
        Assert.Throws<InvalidOperationException>(() => TagMassEdit.Apply(rows, rows[0], _ => throw new InvalidOperationException()));

        // B's tick survives the failure.
        Assert.Equal(1, TagMassEdit.TickedCount(rows));
    }

    [Fact]
    public void A_loaded_row_saves_back_the_tag_it_was_loaded_from()
    {
        var device = new Device { Name = "Pump", DriverKind = DriverKind.ModbusTcp };
        var tag = new Tag { Name = "Flow", Address = "40001", OpcUaType = OpcUaDataType.Float, ScaleEnabled = true, ScaleFactor = 2.5 };

        // The row is saved with the signal kind flag off; Id, name, type and scaling must come
        // back exactly as loaded.
        var saved = new ChannelNode(device, tag).ToTag(device.Id, includeSignalKind: false);

        Assert.Equal((tag.Id, "Flow", OpcUaDataType.Float, true, 2.5), (saved.Id, saved.Name, saved.OpcUaType, saved.ScaleEnabled, saved.ScaleFactor));
    }
}
