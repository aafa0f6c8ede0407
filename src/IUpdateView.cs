namespace VoxelFPS.Launcher
{
    /// <summary>Куда ядро докладывает прогресс: форма, консоль или другой UI.</summary>
    public interface IUpdateView
    {
        void Status(string text);
        void Progress(long done, long total);
        /// <summary>
        /// Read by the update core during its work; the console view always answers false.
        /// </summary>
        bool Cancelled { get; }
    }

    public enum UpdateOutcome
    {
        Updated,     // скачали и установили
        UpToDate,    // версия уже актуальна
        Offline,     // интернета нет, играем на установленной версии
        Refused,
        Busy,
        Cancelled,
        Failed
    }
}
