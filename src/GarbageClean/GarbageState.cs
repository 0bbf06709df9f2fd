
namespace Elvidor.GarbageClean
{
    /// <summary>
    /// Values start at one, so a default-initialised field holds zero, which names no member.
    /// </summary>
    public enum GarbageState
    {
        NotStartCheck = 1,//未开始垃圾检查
        CheckingGarbage = 2,//正在扫描，垃圾检查中
        CheckFinished = 3,//垃圾检查完成
        NotStartedAndHaveGarbage = 4,//未开始扫描垃圾,已经有垃圾
        Cleanning = 5,//正在垃圾清理
        CleanFinished = 6,//垃圾清理完成
        NoGarbage = 7,//未开始扫描垃圾,且没有垃圾
        EnhanceNoGarbage = 8,//深度没有垃圾
        CleanJustFinished = 9,//清理刚完成
        CheckExceed100 = 10,//用于显示进度条从90进度上升到100
    }
}
