/*
 * Category labels. nameof makes the first four equal their own names, while ConnectionTypes holds
 * "Connection types" with a space.
 */
namespace Lab.Desktop.Application.Presentation.Logic;

public static class LogicAssetCategories
{
    public const string Images = nameof(Images);
    public const string Icons = nameof(Icons);
    public const string Colors = nameof(Colors);
    public const string Symbols = nameof(Symbols);
    public const string ConnectionTypes = "Connection types";
}
