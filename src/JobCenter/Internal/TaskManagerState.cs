namespace Elvidor.JobCenter.Internal
{
    /// <summary>
    /// 任务窗口的显示状态，记在 MainWindow.TaskManagerState 并通知在线市场页面
    /// </summary>
    public static class TaskManagerState
    {
        public const int Hide = 0;
        public const int Show = 1;
    }
}
