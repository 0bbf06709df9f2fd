/*
 * Child modules of the phone management view, numbered 0 to 13; UpdatableApp is 3 and SystemApp is
 * 4 here, not their values in AppManageSelectedChildModule.
 */
namespace Elvidor.ViewModel
{
    public enum MobileManageSelectedChildModule
    {
        OtaManage = 0,
        GarbageManage = 1,
        AppManage = 2,
        UpdatableApp = 3,
        SystemApp = 4,
        SdCardManage = 5,
        PictureManage = 6,
        SnapShotPicMgr = 7,
        OtherPicMgr = 8,
        VideoManage = 9,
        WeChatVideoManage = 10,
        MusicManage = 11,
        ContactManage = 12,       
        SmsManage = 13,
    }
}
