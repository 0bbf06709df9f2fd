namespace Elvidor
{
    /// <summary>
    /// 操作统计的ID（ModuleInterface.Action的id）
    /// </summary>
    public enum StatisticType
    {
        /// <summary>
        /// 进入视频管理页面
        /// </summary>
        InternelManageAction = 19001,

        /// <summary>
        /// 切换视频类型（标签为视频类型）
        /// </summary>
        VedioManage = 19005,
    }

    /// <summary>
    /// 操作统计的计数（ModuleInterface.Action的count）
    /// </summary>
    public enum StatisticActionType
    {
        /// <summary>
        /// 一次操作
        /// </summary>
        Action = 1,
    }
}
