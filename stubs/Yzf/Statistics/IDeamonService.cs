// Stand-in for Yzf.Statistics.IDeamonService of the vendor's statistics SDK (not served by any registry).
namespace Yzf.Statistics
{
    public interface IDeamonService
    {
        void AppendAction(int id, string tag, int duration, int count);

        void AppendActionEx(int id, string tag, int duration, int count, string extraTag);

        void AppendInstallAction(string package, string name, string version, string channel, string source);

        void ChangePhoneInfo(string imei, string brand, string model, string osVersion, string romVersion);

        void ChangeUserInfo(string userId);
    }
}
