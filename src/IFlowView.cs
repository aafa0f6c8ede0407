namespace VoxelFPS.Launcher
{
    /// <summary>Вид лаунчера: прогресс обновления и информационные сообщения.</summary>
    internal interface IFlowView : IUpdateView
    {
        /// <summary>
        /// The form shows Info in the status line; the console prints every Info, even repeats.
        /// </summary>
        void Info(string text);
    }
}
