/*
 * Checks the device folder path rules. TryNormalize trims each segment and collapses repeated
 * slashes. It turns an empty path into no folder and refuses a third level or a control character.
 * Rebase moves only paths that lie inside the given folder and matches that folder regardless of
 * case. Fold reuses a spelling that already exists, and TryCombine refuses any result deeper than
 * two levels.
 */
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Tests.Domain;

public class FolderPathTests
{
    [Theory]
    [InlineData(" Plant / Line1 ", true, "Plant/Line1")]
    [InlineData("a//b", true, "a/b")]
    [InlineData("", true, null)]
    [InlineData("a/b/c", false, null)]
    [InlineData("a/\u0001", false, null)]
    public void Device_folder_paths_normalize_within_two_levels(string path, bool ok, string? expected)
    {
        Assert.Equal(ok, DeviceFolderPath.TryNormalize(path, out var normalized));
        // Only accepted paths carry a normalized value worth comparing; refusals are checked
        // through the return value alone.
        if (ok) Assert.Equal(expected, normalized);
    }

    [Theory]
    [InlineData("Plant/Line1", "plant", "Site", "Site/Line1")]
    [InlineData("Other/Line1", "Plant", "Site", "Other/Line1")]
    public void Rebase_moves_only_paths_inside_the_folder(string path, string folder, string destination, string expected) =>
        Assert.Equal(expected, DeviceFolderPath.Rebase(path, folder, destination));

    [Fact]
    public void Fold_takes_the_existing_spelling_and_combine_refuses_a_third_level()
    {
        // The lowercase input folds onto the one known spelling, so "plant/LINE1" comes back as
        // "Plant/line1".
        Assert.Equal("Plant/line1", DeviceFolderPath.Fold("plant/LINE1", ["Plant/line1"]));
        Assert.False(DeviceFolderPath.TryCombine("a/b", "c", out _));
    }
}
