/*
 * Loads a fixed set of WPF bitmap icons from the application's embedded pack resources once at
 * startup and hands them out through read-only static properties. Initialize must run first, on
 * the application's dispatcher thread. Until it does, every property returns null, because the
 * backing fields start empty and the getters never load anything themselves. Each property returns
 * the same BitmapImage instance on every call, so all callers share one decoded image per file.
 * Within this class only Initialize assigns the fields.
 */
using System;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows;

namespace Elvidor {
    /// <summary>
    /// All members are static, so the fields act as one process-wide cache that Initialize fills
    /// and the getters read.
    /// </summary>
    class ResourceConsts {
        //默认的视频图标
        private static BitmapImage mDefaultVedioIcon;
        //默认的应用图标
        private static BitmapImage mDefaultAppIcon;
        //默认的任务图标
        private static BitmapImage mDefaultTaskIcon;
        //默认的SdCard图标
        public static BitmapImage mDefaultSdCardIcon;
        //默认的图片
        private static BitmapImage mDefaultPhoto;
        //预览用的默认图片
        private static BitmapImage mDefaultPreviewPhoto;

        //备份/还原窗口内联系人条目选中状态的图标
        private static BitmapImage mContactsItemSelectedIcon;
        //备份/还原窗口内短信内容条目选中状态的图标
        private static BitmapImage mSMSItemSelectedIcon;
        //备份/还原窗口内通话记录条目选中状态的图标
        private static BitmapImage mCallRecordItemSelectedIcon;
        //备份/还原窗口内App内容条目选中状态的图标
        private static BitmapImage mAppItemSelectedIcon;
        //备份/还原窗口内联系人条目非选中状态的图标
        private static BitmapImage mContactsItemUnselectedIcon;
        //备份/还原窗口内短信内容条目非选中状态的图标
        private static BitmapImage mSMSItemUnselectedIcon;
        //备份/还原窗口内通话记录条目非选中状态的图标
        private static BitmapImage mCallRecordItemUnselectedIcon;
        //备份/还原窗口内App内容条目非选中状态的图标
        private static BitmapImage mAppItemUnselectedIcon;

        //左侧菜单条目“意见反馈”选中和未选中时的图标
        private static BitmapImage mFeedbackItemGreenIcon;
        private static BitmapImage mFeedbackItemWhiteIcon;

        //左侧菜单条目“设置”选中和未选中时的图标
        private static BitmapImage mSettingItemGreenIcon;
        private static BitmapImage mSettingItemWhiteIcon;

        //左侧菜单条目“关于”选中和未选中时的图标
        private static BitmapImage mAboutItemGreenIcon;
        private static BitmapImage mAboutItemWhiteIcon;

        /// <summary>
        /// 所有资源的初始化(在App初始化时就调用)
        /// </summary>
        public static void Initialize (App application) {
            // VerifyAccess throws InvalidOperationException when called from a thread other than
            // the application's dispatcher thread. The bitmaps created below are not frozen, so
            // they stay bound to the thread that creates them. Checking first makes sure that
            // thread is the UI thread, where WPF elements will read them.
            application.Dispatcher.VerifyAccess();

            //初始化默认应用图标
            mDefaultAppIcon = new BitmapImage(new Uri("pack://application:,,,/images/app_default_icon.png"));

            //初始化默认任务图标
            mDefaultTaskIcon = new BitmapImage(new Uri("pack://application:,,,/images/task_data_icon.png"));

            //初始化默认SdCard图标
            mDefaultSdCardIcon = new BitmapImage(new Uri("pack://application:,,,/images/PhoneManagerImages/sdcard_icon.png"));

            //初始化默认图片
            mDefaultPhoto = new BitmapImage(new Uri("pack://application:,,,/images/PhotoImages/Default.png"));
            // The preview image is a separate bitmap loaded from its own file, independent of
            // DefaultPhoto, so the two can differ in size or look.
            mDefaultPreviewPhoto = new BitmapImage(new Uri("pack://application:,,,/images/PhotoImages/PreviewDefault.png"));

            //初始化联系人条目图标
            mContactsItemSelectedIcon = new BitmapImage(new Uri("pack://application:,,,/images/BackupImages/contact_item_normal.png"));
            // Selected icons come from the _normal files and unselected ones from the _disable
            // files. The SMS, call record and app entries below use the same naming.
            mContactsItemUnselectedIcon = new BitmapImage(new Uri("pack://application:,,,/images/BackupImages/contact_item_disable.png"));

            //初始化短信内容条目图标
            mSMSItemSelectedIcon = new BitmapImage(new Uri("pack://application:,,,/images/BackupImages/sms_item_normal.png"));
            mSMSItemUnselectedIcon = new BitmapImage(new Uri("pack://application:,,,/images/BackupImages/sms_item_disable.png"));

            //初始化通话记录条目图标
            mCallRecordItemSelectedIcon = new BitmapImage(new Uri("pack://application:,,,/images/BackupImages/callrecord_item_normal.png"));
            mCallRecordItemUnselectedIcon = new BitmapImage(new Uri("pack://application:,,,/images/BackupImages/callrecord_item_disable.png"));

            //初始化应用条目图标
            mAppItemSelectedIcon = new BitmapImage(new Uri("pack://application:,,,/images/BackupImages/app_item_normal.png"));
            mAppItemUnselectedIcon = new BitmapImage(new Uri("pack://application:,,,/images/BackupImages/app_item_disable.png"));

            //初始化左侧菜单“意见反馈”条目图标
            mFeedbackItemGreenIcon = new BitmapImage(new Uri("pack://application:,,,/images/MainWindow/feedback_green.png"));
            // Feedback, setting and about each load a green and a white file from
            // images/MainWindow, one pair per entry.
            mFeedbackItemWhiteIcon = new BitmapImage(new Uri("pack://application:,,,/images/MainWindow/feedback_white.png"));

            //初始化左侧菜单“设置”条目图标
            mSettingItemGreenIcon = new BitmapImage(new Uri("pack://application:,,,/images/MainWindow/setting_green.png"));
            mSettingItemWhiteIcon = new BitmapImage(new Uri("pack://application:,,,/images/MainWindow/setting_white.png"));

            //初始化左侧菜单“关于”条目
            mAboutItemGreenIcon = new BitmapImage(new Uri("pack://application:,,,/images/MainWindow/about_green.png"));
            mAboutItemWhiteIcon = new BitmapImage(new Uri("pack://application:,,,/images/MainWindow/about_white.png"));

            //初始化应用视频图标
            mDefaultVedioIcon = new BitmapImage(new Uri("pack://application:,,,/images/vedio_default_icon.png"));
        }

        /// <summary>
        /// 获取默认视频图标资源
        /// </summary>
        public static BitmapImage DefaultVedioIcon {
            // This getter only reads the field. Called before Initialize, it returns null rather
            // than starting a load.
            get { return mDefaultVedioIcon; }
        }

        /// <summary>
        /// 获取默认应用图标资源
        /// </summary>
        public static BitmapImage DefaultAppIcon {
            get { return mDefaultAppIcon; }
        }

        /// <summary>
        /// 获取默认任务图标资源
        /// </summary>
        public static BitmapImage DefaultTaskIcon {
            get { return mDefaultTaskIcon; }
        }

        /// <summary>
        /// 获取默认SdCard图标资源
        /// </summary>
        public static BitmapImage DefaultSdCardIcon {
            // Unlike the other backing fields, mDefaultSdCardIcon is public. This property returns
            // whatever that field holds at the moment, including any value written to it directly
            // after Initialize.
            get { return mDefaultSdCardIcon; }
        }

        /// <summary>
        /// 获取默认图片
        /// </summary>
        public static BitmapImage DefaultPhoto
        {
            get
            {
                return mDefaultPhoto;
            }
        }
 
        /// <summary>
        /// 获取预览用的默认图片
        /// </summary>
        public static BitmapImage DefaultPreviewPhoto
        {
            get
            {
                // Like every getter here, it is a plain field read and cheap to call often, for
                // example once per item in a list binding.
                return mDefaultPreviewPhoto;
            }
        }
 
        /// <summary>
        /// 获取备份/还原窗口内联系人条目选中状态的图标资源
        /// </summary>
        public static BitmapImage ContactsItemSelectedIcon {
            get {
                // Returns the image loaded from contact_item_normal.png.
                return mContactsItemSelectedIcon;
            }
        }

        /// <summary>
        /// 获取备份/还原窗口内短信内容条目选中状态的图标资源
        /// </summary>
        public static BitmapImage SMSItemSelectedIcon {
            get {
                return mSMSItemSelectedIcon;
            }
        }

        /// <summary>
        /// 获取备份/还原窗口内通话记录条目选中状态的图标资源
        /// </summary>
        public static BitmapImage CallRecordItemSelectedIcon {
            get {
                return mCallRecordItemSelectedIcon;
            }
        }

        /// <summary>
        /// 获取备份/还原窗口内App内容条目选中状态的图标资源
        /// </summary>
        public static BitmapImage AppItemSelectedIcon {
            get {
                return mAppItemSelectedIcon;
            }
        }

        /// <summary>
        /// 获取备份/还原窗口内联系人条目非选中状态的图标
        /// </summary>
        public static BitmapImage ContactsItemUnselectedIcon {
            get {
                // Returns the image loaded from contact_item_disable.png, a separate file rather
                // than a copy derived from the selected icon.
                return mContactsItemUnselectedIcon;
            }
        }

        /// <summary>
        /// 获取备份/还原窗口内短信内容条目非选中状态的图标
        /// </summary>
        public static BitmapImage SMSItemUnselectedIcon {
            get {
                return mSMSItemUnselectedIcon;
            }
        }

        /// <summary>
        /// 获取备份/还原窗口内通话记录条目非选中状态的图标
        /// </summary>
        public static BitmapImage CallRecordItemUnselectedIcon {
            get {
                return mCallRecordItemUnselectedIcon;
            }
        }

        /// <summary>
        /// 获取备份/还原窗口内App内容条目非选中状态的图标
        /// </summary>
        public static BitmapImage AppItemUnselectedIcon {
            get {
                return mAppItemUnselectedIcon;
            }
        }

        /// <summary>
        /// 获取左侧菜单条目“意见反馈”绿色图标资源
        /// </summary>
        public static BitmapImage FeedbackItemGreenIcon {
            get {
                // Returns the image loaded from feedback_green.png; FeedbackItemWhiteIcon below
                // returns the other half of the pair.
                return mFeedbackItemGreenIcon;
            }
        }

        /// <summary>
        /// 获取左侧菜单条目“意见反馈”白色图标资源
        /// </summary>
        public static BitmapImage FeedbackItemWhiteIcon {
            get {
                return mFeedbackItemWhiteIcon;
            }
        }

        /// <summary>
        /// 获取左侧菜单条目“设置”绿色图标资源
        /// </summary>
        public static BitmapImage SettingItemGreenIcon {
            get {
                return mSettingItemGreenIcon;
            }
        }

        /// <summary>
        /// 获取左侧菜单条目“设置”白色图标资源
        /// </summary>
        public static BitmapImage SettingItemWhiteIcon {
            get {
                return mSettingItemWhiteIcon;
            }
        }

        /// <summary>
        /// 获取左侧菜单条目“关于”绿色图标资源
        /// </summary>
        public static BitmapImage AboutItemGreenIcon {
            get {
                return mAboutItemGreenIcon;
            }
        }

        /// <summary>
        /// 获取左侧菜单条目“关于”白色图标资源
        /// </summary>
        public static BitmapImage AboutItemWhiteIcon {
            get {
                // Returns the image loaded from about_white.png, the counterpart of
                // AboutItemGreenIcon.
                return mAboutItemWhiteIcon;
            }
        }

    }
}
