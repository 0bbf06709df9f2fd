/*
 * Holds the numeric statistics action codes as int constants, one region per feature area. The
 * thousands part of each code marks its area: 10xxx for client and connection events, 11xxx for
 * the home page and its popups, and 12xxx to 27xxx for the later features. The class has no logic,
 * and because the values are const, each use copies the number in at compile time. In the 11xxx
 * popup codes, every window with a _DATA code takes that code and the next three numbers in the
 * order data, popup shown, close, action button, as 11100 to 11103 do for the space-not-enough
 * window.
 */
namespace Elvidor.Statis
{
    /// <summary>
    /// The class is internal, so it is visible only inside its own assembly. The compiler accepts
    /// two constants with the same value, so codes stay unique only by hand. Search the whole class
    /// for a number before using it, because several regions are not declared in numeric order; in
    /// the popup region, for example, 11160 to 11163 sit between 11103 and 11108.
    /// </summary>
    class StatisService
    {
        #region 功能使用量
        //统计ActCode
        public const int EV_ACTION_LAUNCH_CLIENT = 10001;
        /// <summary>
        /// Codes in this region run from 10001 to 10030 in declaration order with no gap, so the
        /// next free number here is 10031.
        /// </summary>
        public const int EV_ACTION_DURATION_CLIENT = 10002;
        public const int EV_ACTION_CRASH_CLIENT = 10003;
        public const int EV_FUNCTION_SEARCH = 10004;
        public const int EV_FUNCTION_FEEDBACK = 10005;
        /// <summary>
        /// The mobile-connect code 10006 has its failure reason, success count and cancel codes at
        /// 10013, 10020 and 10021, not next to it.
        /// </summary>
        public const int EV_LAUNCH_CONNECT_MOBILE = 10006;
        public const int EV_FUNCTION_SETTING = 10007;
          public const int EV_ACTION_MODEL_CONNECT_COUNT = 10008;
        /// <summary>
        /// Names here mix the EV_ACTION_, EV_LAUNCH_ and EV_FUNCTION_ prefixes, and the prefix does
        /// not follow the number, so it cannot tell which range a code is in.
        /// </summary>
        public const int EV_ACTION_UNCOMPLETED_TIP_ONEKEY_INSTALL_BTN_CLICK = 10009;
        public const int EV_ACTION_ODB_OR_ADB_COUNT = 10010;
        public const int EV_ACTION_NEED_OPEN_USB_COUNT = 10011;
          public const int EV_ACTION_DRIVER_FAIL_COUNT = 10012;
          public const int EV_LAUNCH_CONNECT_MOBILE_FAILREASON = 10013;
          public const int EV_LAUNCH_NEED_DOWNLOAD_DRIVER_COUNT = 10014;
          public const int EV_LAUNCH_DEVICE_CHECK_FAILED = 10015;
          public const int EV_LAUNCH_DEVICE_CHECK_TIMEOUT_FAILED = 10016;
          public const int EV_ACTION_INSTALL_ASSISTANT = 10017;
          public const int EV_ACTION_UNINSTALL_ASSISTANT = 10018;
          /// <summary>
          /// Connect-step failures are split by attempt: put-file, read-brand, read-model and
          /// install-APK for the first attempt at 10019 and 10022 to 10024, then read-brand and
          /// install-APK for the second at 10025 and 10029.
          /// </summary>
          public const int EV_LAUNCH_CONNECT_FIRST_PUTFILE_FAILED = 10019;
          public const int EV_LAUNCH_CONNECT_SUCCEED_COUNT = 10020;
          public const int EV_LAUNCH_CANCEL_CONNECT_COUNT = 10021;
          public const int EV_LAUNCH_CONNECT_FIRST_READBRAND_FAILED = 10022;
          public const int EV_LAUNCH_CONNECT_FIRST_READMODEL_FAILED = 10023;
          public const int EV_LAUNCH_CONNECT_FIRST_INSTALLAPK_FAILED = 10024;
          public const int EV_LAUNCH_CONNECT_SECOND_READBRAND_FAILED = 10025;
          public const int EV_LAUNCH_ODB_CONNECT_PERFORMANCE = 10026;
          public const int EV_LAUNCH_COMPETING_PRODUCTS_APPLICATION = 10027;
          public const int EV_LAUNCH_COMPETING_PRODUCTS_PROCESS = 10028;
          public const int EV_LAUNCH_CONNECT_SECOND_INSTALLAPK_FAILED = 10029;
          /// <summary>
          /// 10030 closes this region. The home-page block that follows runs from 11001 to 11021,
          /// and no constant in the class uses 11006.
          /// </summary>
          public const int EV_LAUNCH_DRIVER_INSTALL_RESULT = 10030;
          #endregion


        #region 首页新工作流

          //统计ActCode
          public const int EV_ACTION_HOME_PAGE_LOADED = 11001; //首页加载完成 

          //统计ActCode
          public const int EV_ACTION_PAGEHOME_ONEKEY_UPGRADE_BTN_CLICK = 11002; //一键升级按钮点击次数

          //统计ActCode
          public const int EV_ACTION_PAGEHOME_VIEW_MORE_BTN_CLICK = 11003; //机器人提示区查看更多按钮点击次数

          //统计ActCode
          public const int EV_ACTION_PAGEHOME_SCREEN_SHOT_BTN_CLICK = 11004; //屏幕截图按钮点击次数

          //统计ActCode
          public const int EV_ACTION_PAGEHOME_SCREEN_REFRESH_BTN_CLICK = 11005; //屏幕刷新按钮点击次数

          //统计ActCode
          public const int EV_ACTION_PAGEHOME_APP_MANAGER_BTN_CLICK = 11007; //手机应用按钮点击次数

          //统计ActCode
          public const int EV_ACTION_PAGEHOME_FILE_MANAGER_BTN_CLICK = 11008; //资源管理按钮点击次数

          //统计ActCode
          public const int EV_ACTION_PAGEHOME_PHOTO_MANAGER_BTN_CLICK = 11009; //照片管理按钮点击次数

          //统计ActCode
          public const int EV_ACTION_PAGEHOME_VIDEO_MANAGER_BTN_CLICK = 11010; //视频管理按钮点击次数

          //统计ActCode
          public const int EV_ACTION_PAGEHOME_MUSIC_MANAGER_BTN_CLICK = 11011; //音乐管理按钮点击次数

          //统计ActCode
          public const int EV_ACTION_PAGEHOME_BACKUP_BTN_CLICK = 11012; //备份按钮点击次数

          //统计ActCode
          public const int EV_ACTION_PAGEHOME_RESTORE_BTN_CLICK = 11013; //还原按钮点击次数

          //统计ActCode
          public const int EV_ACTION_PAGEHOME_GARBAGE_BTN_CLICK = 11014; //垃圾清理按钮点击次数

          //统计ActCode
          public const int EV_ACTION_PAGEHOME_CONTACT_BTN_CLICK = 11015; //通讯录按钮点击次数

          //统计ActCode
          public const int EV_ACTION_PAGEHOME_SMS_BTN_CLICK = 11016; //信息按钮点击次数

          //统计ActCode
          public const int EV_ACTION_PAGEHOME_DEVICE_BTN_CLICK = 11017; //手机面板按钮点击次数

          //统计ActCode
          public const int EV_ACTION_PAGEHOME_CHECK_BTN_CLICK = 11018; //手机怎么样按钮点击次数

          //统计ActCode
          public const int EV_ACTION_PAGEHOME_RECHECK_BTN_CLICK = 11019; //重新检测按钮点击次数

          //统计ActCode
          public const int EV_ACTION_PAGEHOME_OPTIMIZE_BTN_CLICK = 11020; //去优化按钮点击次数

          //统计ActCode
          public const int EV_ACTION_PAGEHOME_OTA_BTN_CLICK = 11021; //OTA按钮点击次数
          #endregion


        #region 首页工作流--弹出窗口

          //统计ActCode
          public const int EV_ACTION_POPUP_SPACE_NOT_ENOUGH_DATA = 11100; //空间不足窗口数据

          //统计ActCode
          public const int EV_ACTION_POPUP_SPACE_NOT_ENOUGH_POPWND = 11101; //空间不足窗口弹出

          //统计ActCode
          public const int EV_ACTION_POPUP_SPACE_NOT_ENOUGH_POPWND_CLOSE = 11102; //空间不足窗口关闭

          //统计ActCode
          public const int EV_ACTION_POPUP_SPACE_NOT_ENOUGH_POPWND_CLEANUP = 11103; //空间不足窗口我要清理按钮

          //统计ActCode
          public const int EV_ACTION_POPUP_NDAY_NOSCAN_DATA = 11160; //n天没有扫描窗口数据

          //统计ActCode
          public const int EV_ACTION_POPUP_NDAY_NOSCAN_POPWND = 11161; //n天没有扫描窗口弹出

          //统计ActCode
          public const int EV_ACTION_POPUP_NDAY_NOSCAN_POPWND_CLOSE = 11162; //n天没有扫描窗口关闭

          //统计ActCode
          public const int EV_ACTION_POPUP_NDAY_NOSCAN_POPWND_CLEANUP = 11163; //n天没有扫描窗口我要扫描按钮


          //统计ActCode
          public const int EV_ACTION_POPUP_UPDATABLE_POPWND_DATA = 11108;  //有可升级APK窗口数据

          //统计ActCode
          public const int EV_ACTION_POPUP_UPDATABLE_POPWND = 11109; //有可升级APK出现

          //统计ActCode
          public const int EV_ACTION_POPUP_UPDATABLE_POPWND_CLOSE = 11110; //有可升级APK关闭

          //统计ActCode
          public const int EV_ACTION_POPUP_UPDATABLE_POPWND_CLEANUP = 11111; //有可升级APK我要升级按钮

          //统计ActCode
          public const int EV_ACTION_POPUP_MANAGE_PHOTOS_DATA = 11164; //整理相册窗口数据

          //统计ActCode
          public const int EV_ACTION_POPUP_MANAGE_PHOTOS_POPWND = 11165; //整理相册窗口出现

          //统计ActCode
          public const int EV_ACTION_POPUP_MANAGE_PHOTOS_POPWND_CLOSE = 11166; //整理相册窗口关闭

          //统计ActCode
          public const int EV_ACTION_POPUP_MANAGE_PHOTOS_POPWND_LOOK = 11167; //整理相册窗口我要清理按钮

          //统计ActCode
          public const int EV_ACTION_POPUP_NECESSARY_APPS_DATA = 11116; //必备应用窗口数据

          //统计ActCode
          public const int EV_ACTION_POPUP_NECESSARY_APPS_POPWND = 11117; //必备应用窗口出现

          //统计ActCode
          public const int EV_ACTION_POPUP_NECESSARY_APPS_POPWND_CLOSE = 11118; //必备应用窗口关闭

          //统计ActCode
          public const int EV_ACTION_POPUP_NECESSARY_APPS_POPWND_LOOK = 11119; //必备应用窗口我要清理按钮

          //统计ActCode
          public const int EV_ACTION_POPUP_CHARGING_DATA = 11120; //充电窗口数据

          //统计ActCode
          public const int EV_ACTION_POPUP_CHARGING_POPWND = 11121; //充电窗口出现

          //统计ActCode
          public const int EV_ACTION_POPUP_CHARGING_CLOSE = 11122; //充电窗口关闭

          //统计ActCode
          public const int EV_ACTION_POPUP_CHARGING_LOOK = 11123; //充电窗口点击我知道了

          //统计ActCode
          public const int EV_ACTION_POPUP_MOVE_APPS_DATA = 11124; //移动应用窗口数据

          //统计ActCode
          public const int EV_ACTION_POPUP_MOVE_APPS_POPWND = 11125; //移动应用窗口出现

          //统计ActCode
          public const int EV_ACTION_POPUP_MOVE_APPS_CLOSE = 11126; //移动应用窗口关闭

          //统计ActCode
          public const int EV_ACTION_POPUP_MOVE_APPS_LOOK = 11127; //移动应用窗口点击我要清理

          //统计ActCode
          public const int EV_ACTION_POPUP_CONNECT_FAILED = 11150; //连接失败提示气泡出现

          //统计ActCode
          public const int EV_ACTION_POPUP_7DAY = 11151; //临时关闭气泡_不再提示这个版本

          //统计ActCode
          public const int EV_ACTION_POPUP_NO_PROMPT = 11152; //不再提示这个版本

          //统计ActCode
          public const int EV_ACTION_SETUP = 11153; //设置界面出现

          //统计ActCode
          public const int EV_ACTION_SETUP_Close = 11154; //退出设置界面保存设置

          //统计ActCode
          public const int EV_ACTION_SETUP_EXPERIMENT_BTN_CLICK = 11155; //体验整机系统量

          //统计ActCode
          public const int EV_ACTION_SETUP_CLEAN_BTN_CLICK = 11156; //清理机器

          //统计ActCode
          public const int EV_ACTION_SETUP_CloseTimes = 11157; //设置退出气泡次数

          //统计ActCode
          public const int EV_ACTION_SETUP_CancelOpen = 11158; //设置退出气泡取消启用
          #endregion


        #region 在线商店

        public const int EV_ACTION_ONLINE_STORE_PAGE_LOADED = 12001;    //在线商店页面加载完成

        /// <summary>
        /// The download button has two codes: this one and 12008 at the end of the region, which
        /// covers only the valid click, so keep them apart when counting.
        /// </summary>
        public const int EV_ACTION_DOWNLOAD_BTN_CLICK = 12002;    //下载按钮点击

        public const int EV_ACTION_CLICK_APP_URL = 12003;    //点击应用链接

        public const int EV_ACTION_CLICK_GAME_URL = 12004;    //点击游戏链接

        public const int EV_ACTION_WEB_APP_DETAIL_BTN_CLICK = 12005;    //应用详情按钮点击

        public const int EV_ACTION_RECOMMAND_MODULE_BTN_CLICK = 12006;    //推荐模块按钮点击

        /// <summary>
        /// Unlike the click codes around it, 12007 stands for a duration, the page load time.
        /// </summary>
        public const int EV_ACTION_LOAD_WEB_PAGE_TIME = 12007;    //网页加载耗时

        public const int EV_ACTION_DOWNLOAD_BTN_VALID_CLICK = 12008;    //下载按钮有效点击
        #endregion


        #region 移动应用

        public const int EV_FUNCTION_APPMGR_PAGE_LOADED = 13001;    //移动应用加载完成

        /// <summary>
        /// Installs have two codes, 13002 for a local APK and 13003 for the one-key install path;
        /// the one-key install feature also has its own 22001 to 22004 region.
        /// </summary>
        public const int EV_FUNCTION_APPMGR_LOCAL_APK_INSTALL = 13002;    //安装APK

        public const int EV_FUNCTION_APPMGR_APKUTIL_APK_INSTALL = 13003;    //一键装机安装APK

        public const int EV_ACTION_CLICK_IN_APPMGR = 13004; //进入应用管理

        public const int EV_FUNCTION_APPMGR_APK_UPGRADE = 13005;    //应用升级

        public const int EV_FUNCTION_APPMGR_APK_UNINSTALL = 13006;    //应用卸载

        public const int EV_FUNCTION_APP_USE_INFO = 13007;    //应用使用统计

        public const int EV_FUNCTION_APPMGR_APK_MOVESDCARD = 13008;    //移动到SDCard

        /// <summary>
        /// App-manager codes run from 13001 to 13009 in order, so this is the last one before the
        /// download region starts at 14001.
        /// </summary>
        public const int EV_ACTION_CLICK_PHONE_MGR_SUB_TAB_CLICK  = 13009;   // 切换子标签
        #endregion

        #region 下载管理
        /// <summary>
        /// Mainframe_ButtonClick is the only constant in the class whose name does not start with
        /// EV_, but it still takes the first code of the 14xxx block. The block then jumps to
        /// 14006.
        /// </summary>
        public const int Mainframe_ButtonClick = 14001; //顶部-标题区按钮统计
        public const int EV_ACTION_CLICK_OPEN_DOWNLOAD_FLORD = 14006; //点击[打开下载目录]
        public const int EV_ACTION_CLICK_REMOVE_ALL_RECORDS = 14007; //点击[清空记录]
       //收集下载应用的来源(官网、手机壳子)及安装应用统计
        public const int EV_LAUNCH_INSTALL_APP = 14008;
        /// <summary>
        /// Declaration order here is not numeric: 14012 and 14021 come before 14010 and the run
        /// 14013 to 14020, so the highest code in the region, 14021, is not on the last line.
        /// </summary>
        public const int EV_LAUNCH_DOWNLOAD_APP = 14012;//下载应用的统计
        public const int EV_LAUNCH_DOWNLOAD_BACKGROUND_APP = 14021;//下载后台应用的统计
        /// <summary>
        /// 14010 is a timing code, unlike the counts and clicks around it.
        /// </summary>
        public const int EV_LAUNCH_INSTALL_APK_TIME = 14010;//安装apk的时间统计
        public const int EV_ACTION_CLICK_PAUSE_ALL_DOWNLOAD_TASKS = 14013;//一键暂停电脑下载任务
        public const int EV_ACTION_CLICK_REMOVE_ALL_MOBILE_TASKS = 14014;//一键删除手机下载任务
        public const int EV_ACTION_CLICK_SELECTED_ALL_MOBILE_TASKS = 14015;//一键选中所有手机下载任务
        public const int EV_ACTION_CLICK_SELECTED_ALL_DOWNLOAD_TASKS = 14016;//一键选中所有电脑下载任务
        public const int EV_LAUNCH_UPLOAD_FAILED_SUCCEED = 14017;//应用上传失败信息
        public const int EV_LAUNCH_DOWNLOAD_APP_FAILED_PACKAGENAME = 14018;//应用下载失败的PackageName
        /// <summary>
        /// No constant here uses 14002 to 14005, 14009 or 14011; check the whole region before
        /// taking one of them or 14022.
        /// </summary>
        public const int EV_DUPLICAT_PACKAGE_WITH_PACKET_STATIC = 14019;//重名安装APK文件统计
        public const int EV_REMOVE_PHONE_APP_RESULT = 14020;//卸载应用失败统计
        #endregion

        #region 资源管理
        public const int EV_ACTION_SDCARD_FILE_MANAGER_LOADED = 15001; //资源管理加载完成
        public const int EV_ACTION_SDCARD_FILE_MANAGER_REFRESH = 15002; //资源管理刷新
        /// <summary>
        /// The _RESULT codes 15003 to 15008 each name one file operation: import, export, delete,
        /// copy, folder import and new folder.
        /// </summary>
        public const int EV_LAUNCH_SDCARD_FILE_MANAGER_IMPORT_RESULT = 15003; //导入文件
        public const int EV_LAUNCH_SDCARD_FILE_MANAGER_EXPORT_RESULT = 15004; //导出文件
        public const int EV_LAUNCH_SDCARD_FILE_MANAGER_DELETE_RESULT = 15005; //删除
        public const int EV_LAUNCH_SDCARD_FILE_MANAGER_COPY_RESULT = 15006; //复制
        public const int EV_LAUNCH_SDCARD_FILE_MANAGER_IMPORT_FOLDER_RESULT = 15007; //导入目录结果
        public const int EV_LAUNCH_SDCARD_FILE_MANAGER_NEW_FOLDER_RESULT = 15008; //新建目录结果
        public const int EV_ACTION_SDCARD_FILE_MANAGER_VIEW_STYLE = 15009; //切换列表/缩略图模式
        public const int EV_ACTION_SDCARD_FILE_MANAGER_BTN_CLICK = 15010; //按钮点击
        /// <summary>
        /// File-manager codes run from 15001 to 15011 in order; the photo block resumes at 16001.
        /// </summary>
        public const int EV_ACTION_TREE_NOTE_SELECTION_CHANGE_CLICK = 15011; //目录树点击统计
        #endregion

        #region 照片管理

        /// <summary>
        /// Photo codes run from 16001 to 16017 in order. Their first five follow the same loaded,
        /// refresh, import, export, delete order as 15001 to 15005, music at 18001 to 18005 and
        /// video at 19001 to 19005, so the last three digits mean the same step across these
        /// blocks.
        /// </summary>
        public const int EV_ACTION_PHOTO_MANAGER_LOADED = 16001; //照片管理加载完成
        public const int EV_ACTION_PHOTO_MANAGER_REFRESH = 16002; //照片管理刷新
        public const int EV_LAUNCH_PHOTO_MANAGER_IMPORT_RESULT = 16003; //照片导入结果
        public const int EV_LAUNCH_PHOTO_MANAGER_EXPORT_RESULT = 16004; //照片导出结果
        public const int EV_LAUNCH_PHOTO_MANAGER_DELETE_RESULT = 16005; //照片删除结果
        public const int EV_ACTION_PHOTO_MANAGER_VIEW_PHOTO_DETAIL = 16006; //查看照片详情
        /// <summary>
        /// 16007 to 16009 are the three sub-tab entries, gallery, screenshot and other. 16011 to
        /// 16013 are the matching counts in the same order, and 16010 is their total.
        /// </summary>
        public const int EV_ACTION_PHOTO_MANAGER_PHOTO_GALLERY_SUBTAB_CLICK = 16007; //进入照片路径
        public const int EV_ACTION_PHOTO_MANAGER_SCREEM_SHOT_SUBTAB_CLICK = 16008; //进入截屏路径
        public const int EV_ACTION_PHOTO_MANAGER_OTHER_PHOTO_SUBTAB_CLICK = 16009; //进入其他路径
        public const int EV_ACTION_PHOTO_MANAGER_PHOTO_NUMBER = 16010; //BITMAP总 计数器统计
        public const int EV_ACTION_PHOTO_MANAGER_PHOTO_GALLERY_NUMBER = 16011; //BITMAP照片总 计数器统计
        public const int EV_ACTION_PHOTO_MANAGER_SCREEM_SHOT_NUMBER = 16012; //BITMAP截屏图片总 计数器统计
        public const int EV_ACTION_PHOTO_MANAGER_OTHER_PHOTO_NUMBER = 16013; //BITMAP其它图片总 计数器统计
        /// <summary>
        /// 16014 and 16015 pair a load result with a count of thumbnails that failed to show.
        /// </summary>
        public const int EV_ACTION_PHOTO_MANAGER_LOAD_RESULT = 16014; //计数器图片
        public const int EV_ACTION_PHOTO_MANAGER_LOAD_THUMB_FAILED_NUMBER = 16015; //计数器图片显示失败数
        public const int EV_ACTION_PHOTO_MANAGER_VIEW_PHOTO_DETAIL_RESULT = 16016;
        /// <summary>
        /// 16017 ends the photo block; no constant uses a 17xxx code, and music takes 18001 next.
        /// </summary>
        public const int EV_ACTION_PHOTO_MANAGER_BTN_CLICK = 16017; //照片管理按钮点击
        #endregion

        #region 音乐管理

        /// <summary>
        /// Music codes run from 18001 to 18006 and end with the button click at 18006, as video
        /// does at 19006.
        /// </summary>
        public const int EV_ACTION_MUSIC_MANAGER_LOADED = 18001; //音乐管理加载完成
        public const int EV_ACTION_MUSIC_MANAGER_REFRESH = 18002; //音乐管理刷新
        public const int EV_LAUNCH_MUSIC_MANAGER_IMPORT_RESULT = 18003; //音乐导入结果
        public const int EV_LAUNCH_MUSIC_MANAGER_EXPORT_RESULT = 18004; //音乐导出结果
        public const int EV_LAUNCH_MUSIC_MANAGER_DELETE_RESULT = 18005; //音乐删除结果
        public const int EV_ACTION_MUSIC_MANAGER_BTN_CLICK = 18006; //音乐管理按钮点击
        #endregion

        #region 视频
        public const int EV_ACTION_VIDEO_MANAGER_LOADED = 19001; //视频管理加载完成
        public const int EV_ACTION_VIDEO_MANAGER_REFRESH = 19002; //视频管理刷新
        public const int EV_LAUNCH_VIDEO_MANAGER_IMPORT_RESULT = 19003; //视频导入结果
        /// <summary>
        /// Export is split by source: GENERAL at 19004, WECHAT at 19007 and MEIPAI at 19008. The
        /// three share one Chinese comment, so go by the names.
        /// </summary>
        public const int EV_LAUNCH_VIDEO_MANAGER_GENERAL_VIDEO_EXPORT_RESULT = 19004; //视频导出结果
        public const int EV_LAUNCH_VIDEO_MANAGER_DELETE_RESULT = 19005; //视频删除结果
        public const int EV_ACTION_VIDEO_MANAGER_BTN_CLICK = 19006; //视频管理按钮点击
        public const int EV_LAUNCH_VIDEO_MANAGER_WECHAT_VIDEO_EXPORT_RESULT = 19007;//视频导出结果
        public const int EV_LAUNCH_VIDEO_MANAGER_MEIPAI_VIDEO_EXPORT_RESULT = 19008;//视频导出结果
        /// <summary>
        /// The QUERT detail codes 19009 to 19011 follow the same three sources in the same order as
        /// the exports.
        /// </summary>
        public const int EV_LAUNCH_VIDEO_MANAGER_QUERT_GENERAL_VIDEO_DETAIL = 19009;//通用视频详情
        public const int EV_LAUNCH_VIDEO_MANAGER_QUERT_WECHAT_VIDEO_DETAIL = 19010;//微信视频详情
        public const int EV_LAUNCH_VIDEO_MANAGER_QUERT_MEIPAI_VIDEO_DETAIL = 19011;//美拍视频详情
        #endregion 

        #region 首页一键扫描
        /// <summary>
        /// Scan and clean codes run from 20001 to 20030, and no constant uses 20012.
        /// </summary>
        public const int EV_ACTION_PAGEHOME_ONEKEY_SCAN_BTN_CLICK = 20001; //一键扫描按钮单击
        public const int EV_ACTION_PAGEHOME_ONEKEY_CLEAN_BTN_CLICK = 20002; //一键清理按钮单击
        /// <summary>
        /// 20003 and 20004 stand for time spent on scan and clean, not click counts.
        /// </summary>
        public const int EV_ACTION_PAGEHOME_ONEKEY_SCAN_TIME_RESULT = 20003; //一键扫描耗时
        public const int EV_ACTION_PAGEHOME_ONEKEY_CLEAN_TIME_RESULT = 20004; //一键清理耗时
        public const int EV_ACTION_PAGEHOME_ONEKEY_RESCAN_BTN_CLICK = 20005; //重新扫描按钮单击
        public const int EV_ACTION_PAGEHOME_ONEKEY_CANCELSCAN_BTN_CLICK = 20006; //取消扫描按钮单击
        /// <summary>
        /// Many scan codes have a clean partner later in the block: cache size 20007 with 20018,
        /// useless-APK count 20008 with 20019, useless-APK size 20009 with 20020, memory 20013 with
        /// 20021, app cache 20025 with 20026, and autorun 20029 with 20030.
        /// </summary>
        public const int EV_ACTION_PAGEHOME_ONEKEY_SCAN_CACHE_VOLUME = 20007; //扫描到缓存垃圾大小
        public const int EV_ACTION_PAGEHOME_ONEKEY_SCAN_USELESSAPKS_NUMBER = 20008; //扫描到安装无用文件个数
        public const int EV_ACTION_PAGEHOME_ONEKEY_SCAN_USELESSAPKS_VOLUME = 20009; //扫描到安装无用文件大小
        /// <summary>
        /// The big-file count and size, 20010 and 20011, have no clean partner in this block.
        /// </summary>
        public const int EV_ACTION_PAGEHOME_ONEKEY_SCAN_BIGFILES_NUMBER = 20010; //扫描到文件尺寸过大垃圾文件个数
        public const int EV_ACTION_PAGEHOME_ONEKEY_SCAN_BIGFILES_VOLUME = 20011; //扫描到文件尺寸过大垃圾文件大小
        public const int EV_ACTION_PAGEHOME_ONEKEY_SCAN_MEMORY_VOLUME = 20013; //扫描到可杀进程内存大小
        /// <summary>
        /// The backup, virus and updatable scans pair with 20022, 20024 and 20023, so these
        /// partners are not in the same order as their scan codes.
        /// </summary>
        public const int EV_ACTION_PAGEHOME_ONEKEY_SCAN_BACKUP_NUMBER = 20014; //扫描到最近一次未备份
        public const int EV_ACTION_PAGEHOME_ONEKEY_SCAN_VIRUS_NUMBER = 20015; //扫描到病毒文件相对应选项个数
        public const int EV_ACTION_PAGEHOME_ONEKEY_SCAN_SYSTEM_ISNEW = 20016; //扫描到ROM版本更新个数
        public const int EV_ACTION_PAGEHOME_ONEKEY_SCAN_UPDATABLE_NUMBER = 20017; //扫描到建议升级应用个数
        public const int EV_ACTION_PAGEHOME_ONEKEY_CLEAN_CACHE_VOLUME = 20018; //清理缓存垃圾文件大小
        public const int EV_ACTION_PAGEHOME_ONEKEY_CLEAN_USELESSAPKS_NUMBER = 20019; //清理安装无用文件咯个数
        public const int EV_ACTION_PAGEHOME_ONEKEY_CLEAN_USELESSAPKS_VOLUME = 20020; //清理安装无用文件大小
        public const int EV_ACTION_PAGEHOME_ONEKEY_CLEAN_MEMORY_VOLUME = 20021; //清理可杀进程内存大小
        public const int EV_ACTION_PAGEHOME_ONEKEY_CLEAN_BACKUP_NUMBER = 20022; //进行一次备份
        public const int EV_ACTION_PAGEHOME_ONEKEY_CLEAN_APPUPDATE_NUMBER = 20023; //升级应用个数
        public const int EV_ACTION_PAGEHOME_ONEKEY_CLEAN_VIRUS_NUMBER = 20024; //杀毒个数
        public const int EV_ACTION_PAGEHOME_ONEKEY_SCAN_CACHE_APPLICATION_VOLUME = 20025;  //扫描到缓存应用垃圾大小
        public const int EV_ACTION_PAGEHOME_ONEKEY_CLEAN_CACHE_APPLICATION_VOLUME = 20026;  //清理缓存应用垃圾大小
        /// <summary>
        /// 20027 and 20028 sit between the scan and clean pairs, as a recommended-install scan
        /// count and a download click.
        /// </summary>
        public const int EV_ACTION_PAGEHOME_ONEKEY_SCAN_RECOMMEND_NUMBER = 20027;  //扫描到建议安装
        public const int EV_ACTION_PAGEHOME_ONEKEY_DOWNLOAD_BTN_CLICK = 20028;  //点击下载
        public const int EV_ACTION_PAGEHOME_ONEKEY_SCAN_AUTORUN_NUMBER = 20029; //扫描到可禁止自启应用个数
        public const int EV_ACTION_PAGEHOME_ONEKEY_CLEAN_AUTORUN_NUMBER = 20030; //禁止应用自启个数
        #endregion

        #region 备份还原
        /// <summary>
        /// Backup codes 21001 to 21004 and restore codes 21005 to 21007 share one order: window
        /// loaded, failure reason, then result. Backup adds an automatic-backup result at 21004.
        /// </summary>
        public const int EV_ACTION_BACKUP_WINDOW_LOADED = 21001;    //备份窗口加载
        public const int EV_LAUNCH_BACKUP_FAILED_REASON = 21002;   //备份失败原因
        /// <summary>
        /// Although these are named _RESULT, the comments on 21003, 21004 and 21007 describe time
        /// spent.
        /// </summary>
        public const int EV_LAUNCH_BACKUP_RESULT = 21003;   //备份过程消耗时间
        public const int EV_LAUNCH_AUTO_BACKUP_RESULT = 21004;   //自动备份过程消耗时间
        public const int EV_ACTION_RESTORE_WINDOW_LOADED = 21005;    //还原窗口加载
        public const int EV_LAUNCH_RESTORE_FAILED_REASON = 21006;   //还原失败原因
        public const int EV_LAUNCH_RESTORE_RESULT = 21007;   //还原过程消耗时间
        #endregion

        #region 一键安装

        //统计ActCode
        public const int EV_ACTION_LAUNCH_APK_UTIL = 22001; //启动一键装机功能

        //统计ActCode
        public const int EV_ACTION_APK_UTIL_ONEKEY_INSTALL_BTN_CLICK = 22002; //一键装机安装按钮点击次数

        //统计ActCode
        public const int EV_ACTION_APK_UTIL_START_UP_CLIENT = 22003; //一键安装应用窗口开启统计

        //统计ActCode
        public const int EV_ACTION_APK_UTIL_ONEKEY_INSTALL_APP_COUNT = 22004; //一键安装应用统计
        #endregion

        #region 手机无线网PC连接统计

        //统计ActCode
        public const int EV_ACTION_WIFI_CONNECT_BTN_CLICK = 23001; //手机wifi连接按钮点击统计

        //统计ActCode
        public const int EV_ACTION_WIFI_DOWNLOAD_BTN_CLICK = 23002; //直接从指定应用页面进入wifi连接下载，该来路的统计

        //统计ActCode
        public const int EV_ACTION_WIFI_CONNECT_NOLAN_COUNT = 23003; //指定手机型号未检测到后有无线网连接的次数
        /// <summary>
        /// Wi-Fi codes run from 23001 to 23007. 23004 counts calls into the connect interface and
        /// 23005 the connections made, and 23006 and 23007 split out successes and failure reasons.
        /// </summary>
        public const int EV_ACTION_LAUNCH_WIFI_CONNECT_COUNT = 23004; //统计调用指定手机无线网连接接口次数
        public const int EV_LAUNCH_WIFI_CONNECT = 23005; //统计手机与PC建立无线网连接的次数
        public const int EV_LAUNCH_WIFI_CONNECT_SUCCEED_COUNT = 23006; //统计手机wifi连接成功次数
        /// <summary>
        /// This shares the FAILREASON suffix with 10013 in the first region, as 23006 shares
        /// SUCCEED_COUNT with 10020.
        /// </summary>
        public const int EV_LAUNCH_WIFI_CONNECT_FAILREASON = 23007; //统计手机wifi连接失败原因
        #endregion

        #region 通讯录
        /// <summary>
        /// Contact codes 24001 and 24002 follow the same two steps as the SMS codes at 25001 and
        /// 25002: window loaded, then button click.
        /// </summary>
        public const int EV_ACTION_CONTACT_MANAGER_WINDOW_LOADED = 24001;    //通讯录窗口加载
        public const int EV_CONTACT_MANAGER_WINDOW_BTN_CLICK = 24002;    //通讯录按钮点击
        #endregion

        #region 短信
        public const int EV_ACTION_SMS_MANAGER_WINDOW_LOADED = 25001;    //短信窗口加载
        public const int EV_SMS_MANAGER_WINDOW_BTN_CLICK = 25002;    //短信按钮点击
        #endregion

        #region OTA升级
        /// <summary>
        /// OTA codes run from 27001 to 27009 in order, from an available package through download,
        /// install and upload, with the last two for low battery and low space.
        /// </summary>
        public const int EV_ACTION_OTA_MANAGER_HAS_UPDATE = 27001; //有升级包
        public const int EV_ACTION_OTA_DOWNLOAD = 27002; //升级包下载
        /// <summary>
        /// Download has its own success and failure codes, 27003 and 27004, and upload likewise has
        /// 27006 and 27007.
        /// </summary>
        public const int EV_ACTION_OTA_DOWNLOAD_OK = 27003; //升级包下载完成
        public const int EV_ACTION_OTA_DOWNLOAD_FAILED = 27004; //升级包下载失败
        public const int EV_ACTION_OTA_FLASH = 27005; //升级包安装
        public const int EV_ACTION_OTA_UPLOAD_OK = 27006; //上传升级包
        public const int EV_ACTION_OTA_UPLOAD_FAILED = 27007; //上传升级包失败
        public const int EV_ACTION_OTA_NO_DIAN = 27008; //升级电量不足
        /// <summary>
        /// 27009 is the highest code in the class.
        /// </summary>
        public const int EV_ACTION_OTA_NO_SPACE = 27009; //升级空间不足
        #endregion
    }
}
