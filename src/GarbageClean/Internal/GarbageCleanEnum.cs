namespace Elvidor.GarbageClean.Internal
{
    public enum GarbageTypeEnum
    {
        CacheFiles = 1, //系统缓存
        TemporaryFiles = 2,//通讯录备份文件
        UninstallRemainFiles = 3,//卸载残留文件
        RunningProgramInfo = 4,//正在运行的程序信息
        UselessAPKsAndBigFileInfo = 5,//大垃圾
        VirusInfo = 6,//病毒信息
        UpdatableInfo = 7,//可升级无
        ColorVersionInfo = 8,//彩色版
        BackUpInfo = 9,//备份信息
        AutorunAppInfo = 10,//开启启动应用
        RecommendAppInfo = 11, //推荐应用
        UselessAPKs = 12, //已安装冗余安装包
        BigFileInfo = 13,//大文件
        /// <summary>
        /// Alias with the value of UselessAPKsAndBigFileInfo, five, so both names compare equal.
        /// </summary>
        DuplicateFiles = UselessAPKsAndBigFileInfo//重复文件（多余安装包、大文件的扫描记录）
    }

    /// <summary>
    /// Numbering differs from GarbageTypeEnum: UninstallRemainFiles is four here but three there,
    /// so do not cast between them.
    /// </summary>
    public enum GarbageType
    {
        CacheFiles = 1,
        GarbageFiles = 2,//旧版的垃圾列表	
        MemoryFiles = 3,
        UninstallRemainFiles = 4,//卸载残留文件        
        InstalledApks = 5,//已安装软件
    }

    //0:	未开始清理
    //1:	正在检查
    //2:	检查到有垃圾
    //3:	检查到有但没有垃圾
    //4:	正在清理垃圾
    //5:	清理垃圾结束
    public enum GarbageColumnState
    {
        NotStartCheck,
        Checking,
        FoundFiles,
        NotFoundFiles,
        Cleanning,
        CleanFinished
    }

    //1 未开始垃圾检查
    //2 垃圾检查中(正在扫描)
    //3 垃圾检查完成
    //4 正在清理垃圾
    //5 垃圾清理完成
    public enum GarbageState
    {
        /// <summary>
        /// Shares its name with Elvidor.GarbageClean.GarbageState but ends at five, and Cleanning
        /// is four here but five there.
        /// </summary>
        NotStartCheck = 1,
        CheckingGarbage = 2,
        CheckFinished = 3,
        Cleanning = 4,
        CleanFinished = 5,
    }

    public enum OperationType
    {
        NotDisplayAndNotClean = 1,//调用时不显示界面并通知poup清理垃圾
        DisplayAndNotClesn = 2,//调用时显示界面并开启扫描垃圾（会通知poup清理垃圾）
    }

    public enum EntryType
    {
        Normal = 0,
        ConnectedScan = 1,
        NotConnectedScan = 2,
        ConnectedScanAndClean = 3,
        NotConnectedScanAndClean = 4,
    }

    public enum PopupPosistionType
    {
        LeftTop = 1,//左上
        RightTop = 2,//右上 
        LeftBottom = 3,//左下
        RightBottom = 4,//右下
        Center = 5,//中央
    }
}
