namespace Elvidor.Phone
{
    public enum PhotoType
    {
        /// <summary>
        /// 其中的手机媒体图片
        /// </summary>
        MobilePhoto = 0,
        /// <summary>
        /// 截图图片
        /// </summary>
        SnapshotPhoto = 1,
        /// <summary>
        /// 第三方应用图片
        /// </summary>
        OtherPhoto = 2
    }
}
