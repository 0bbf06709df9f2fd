using System;
using System.ComponentModel;

namespace Elvidor.Local
{
    /// <summary>
    /// Explicit values 0 to 2. Auto is zero, so an unset field reads as Auto.
    /// </summary>
    public enum APKInstallLocation : int 
    {
        Auto = 0,
        InternalOnly = 1,
        PreferExternal = 2
    }

    /// <summary>
    /// Bit flags: each member is a distinct power of two, so combine them with | and test them with
    /// a mask.
    /// </summary>
    [Flags]
    public enum AAPTParserFlags : int
    {
        PackageName = 0x00000001,
        VersionCode = 0x00000002,
        VersionName = 0x00000004,
        DisplayNmae = 0x00000008,
        IconData = 0x00000010,
        SdkVersion = 0x00000020,
        InstallLocation = 0x00000040,

        /// <summary>
        /// Leaves out IconData and InstallLocation: 0x01 | 0x02 | 0x04 | 0x08 | 0x20 = 0x2F.
        /// </summary>
        Combined_Base = PackageName | VersionCode | VersionName | DisplayNmae | SdkVersion,
        /// <summary>
        /// Adds IconData to Combined_Base, giving 0x3F. InstallLocation (0x40) is still excluded
        /// and has to be OR-ed in when it is needed.
        /// </summary>
        Combined_Full = PackageName | VersionCode | VersionName | DisplayNmae | IconData | SdkVersion
    }

    /// <summary>
    /// ParseErrSucceed is zero, so a default value reads as success.
    /// </summary>
    public enum ParserErrorCode
    {
        /// <summary>
        /// Parser succeed
        /// </summary>
        ParseErrSucceed,
        /// <summary>
        /// Parser failed for apk file not found
        /// </summary>
        ParseErrFileNotFound,
        /// <summary>
        /// Parser failed for aapt.exe not found
        /// </summary>
        ParseErrAaptExeNotFound,
        /// <summary>
        /// Parser failed due to aapt.exe exit code was wrong, or start process error
        /// </summary>
        ParseErrAaptExeRunFailed,
        /// <summary>
        /// Parser failed due to wrong aapt.exe output format
        /// </summary>
        ParseErrBadAaptRunResult,
        /// <summary>
        /// Parser failed due to unknown reason
        /// </summary>
        ParseErrUnknown
    }

    /// <summary>
    /// APK文件解析结果接口
    /// </summary>
    public interface IParseResult : IDisposable
    {
        /// <summary>
        /// 用来同步获取解析结果，如果结果不是已经解析，该方法会现成阻塞，知道解析完成。
        /// 该函数会返回解析的成功失败，比使用IsSucceed属性语义更清楚，但是解析没有完成时，会出现调用线程进入等待的情形。
        /// 所以，应该在非主线程中使用该函数。
        /// </summary>
        bool Wait();

        /// <summary>
        /// 是否解析成功, 如果尚末完成处理将会阻塞，并等待直到处理完成
        /// </summary>
        bool IsSucceed { get; }

        /// <summary>
        /// true表示当前解析结果是来自web，而不是本地解析
        /// </summary>
        bool IsFullParse { get; }

        /// <summary>
        /// 解析错误代码
        /// </summary>
        ParserErrorCode ErrorCode { get; }

        /// <summary>
        /// Parse的PackageName
        /// </summary>
        string PackageName { get; }

        /// <summary>
        /// Parse的DisplayName
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// Parse的VersionCode
        /// </summary>
        int VersionCode { get; }

        /// <summary>
        /// Parse的VersionName, may empty string if Aapt or web didnot return VersionName
        /// </summary>
        string VersionName { get; }

        /// <summary>
        /// Parse的FileSize In Kb
        /// </summary>
        int FileSizeInKb { get; }

        /// <summary>
        /// Parse的IconData, May be null for Aapt Lite
        /// </summary>
        byte[] IconData { get; }

        /// <summary>
        /// 应用程序对Android API Version的要求
        /// android:minSdkVersion
        /// </summary>
        int SdkLevel { get; }

        /// <summary>
        /// 应用程序安装选项
        /// android:installLocation
        /// </summary>
        APKInstallLocation InstallLocation { get; }
    }

    /// <summary>
    /// ILocalModel的职责是：
    /// 1.将来自互联网上的xml应用描述数据保存在本地文件中，
    /// 2.将应用程序文件的缓存目录组织好，以便连接手机后，能够从本地文件中直接向手机推出应用程序。
    /// 3.提供一个函数，IAppPackage FindAppPackage(string packageName)供连接手机之后，根据手机应用程序列表中的包名查询相应的表单
    /// 4.该模块管理目录下的文件，包括图标和应用程序文件，但并不管理他们的内容中有什么东西。
    /// 
    /// 本地目录结构：
    /// APPLICATIONS.CSV
    /// APPLICATIONS.ICON\xxx.png
    /// APPLICATIONS.FILE\xxx.apk
    /// ROMS.CSV
    /// ROMS.ICON\xxx.png
    /// ROMS.FILE\xxx.rom
    /// </summary>
    public interface ILocalModel
    {
        /// <summary>
        /// 请求AAPT进行解析，解析结果会有两种路径
        /// 1.Aapt解析完成后，提交事件通知结果，如果遇到序列化亟待，等待至序列化操作完成，
        /// 在事件中，修改包的文件路径，并保存序列化数据
        /// 2.如果遇到序列化忙时，立刻返回IParseResult以供使用，在IParseResult中带有解析值
        /// !! 注意，对于Lite，如果调用Wait()方法，将会等待至此包的所有解析完成
        /// </summary>
        event Action<IParseResult> AAPTOneParseComplete;

        /// <summary>
        /// parserFlags selects which fields are parsed. The result is IDisposable, so the caller
        /// disposes it when finished.
        /// </summary>
        IParseResult AAPTRequest(string filePath, AAPTParserFlags parserFlags);

        /// <summary>
        /// 尝试更新应用程序包的FilePath字段
        /// </summary>
        /// <param name="package"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        bool UpdateAppPackageFile(IAppPackage package, string filePath);

        /// <summary>
        /// 尝试更新应用程序包的IconData字段
        /// </summary>
        /// <param name="package"></param>
        /// <param name="iconData"></param>
        /// <returns></returns>
        bool UpdateAppPackageIcon(IAppPackage package, byte[] iconData);

        /// <summary>
        /// 查找某个应用文件的配置模型，因为应用文件记录通过标准接口IAppPackage, 主要是为了能够加载应用图标
        /// </summary>
        /// <param name="packageName"></param>
        /// <returns></returns>
        IAppPackage FindAppPackage(string packageName);
        /// <summary>
        /// Takes both iconUrl and iconData. Per IAppPackage.IconUrl, a non-empty URL is paired with
        /// null icon data.
        /// </summary>
        IAppPackage CreateAppPackage(string packageName, string displayName, int verCode, int fileSize, string iconUrl, byte[] iconData, string fileUrl, string filePath);
        /// <summary>
        /// Same arguments as CreateAppPackage.
        /// </summary>
        IAppPackage CreateOrUpdateAppPackage(string packageName, string displayName, int verCode, int fileSize, string iconUrl, byte[] iconData, string fileUrl, string filePath);
        bool DeleteAppPackage(IAppPackage appImpl);
        /// <summary>
        /// Blocking until the internet apk information was loaded.
        /// </summary>
        void WaitLoadDatabaseComplete();
    }
}
