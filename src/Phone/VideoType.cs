namespace Elvidor.Phone
{
    public enum VideoType
    {
        /// <summary>
        /// Values are explicit; MeipaiOriginalVideo was added as 3 after WechatVideo.
        /// </summary>
        MobileVideo = 0,//手机上视频
        MeipaiVideo = 1,//美拍视频
        WechatVideo = 2,//微信视频
        MeipaiOriginalVideo = 3//美拍的原来视频
    }
}
