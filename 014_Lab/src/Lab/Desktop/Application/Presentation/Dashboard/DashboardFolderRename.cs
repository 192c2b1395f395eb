namespace Lab.Desktop.Application.Presentation.Dashboard;

    /// <summary>
    /// Итог попытки переименовать папку дашбордов. <paramref name="Renamed"/>
    /// значит, что сохранение прошло. <paramref name="Refusal"/> хранит
    /// машинный код отказа, который вьюмодель переводит через строковые ресурсы.
    /// </summary>
    public sealed record DashboardFolderRename(bool Renamed, string? Refusal)
    {
        /// <summary>
        /// Renamed with no refusal code.
        /// </summary>
        public static DashboardFolderRename Done { get; } = new(true, null);
        /// <summary>
        /// Not saved, with no refusal to show.
        /// </summary>
        public static DashboardFolderRename NotSaved { get; } = new(false, null);

        public static DashboardFolderRename Refused(string reason) => new(false, reason);
    }
