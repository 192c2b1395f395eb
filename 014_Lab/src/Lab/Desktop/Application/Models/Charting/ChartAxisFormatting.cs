namespace Lab.Desktop.Application.Models.Charting;

/*
 * Axis tick formatting helpers shared between engine adapters.
 */
public static class ChartAxisFormatting
{
    /*
     * Converts a timestamp to an OLE Automation date based on its local
     * date and time.
     */
    public static double ToOADate(DateTimeOffset value) => value.LocalDateTime.ToOADate();
}
