/*
 * Holds the program-wide SysProfile and UserProfile. Initialize creates both once, and until then
 * the static properties return null.
 */
using System.Threading;
using Elvidor.Util;

namespace Elvidor.Config
{
    //为了减缓系统负担，系统一运行，不是依据情况而实例化某个Property类
    //而是立即全部实例化
    class ConfigService
    {
        public static void Initialize(string installedPath, string appdataPath)
        {
            SysProfile sysProfile = new SysProfile(installedPath);
            // The compare-exchange installs the new SysProfile only if none exists yet. Only that
            // winning call creates the UserProfile, so repeated calls change nothing.
            if (Interlocked.CompareExchange<SysProfile>(ref _sysProfile, sysProfile, null) == null)
            {
                _userProfile = new UserProfile(installedPath, appdataPath);
            }
        }

        public static UserProfile UserProfile
        {
            get
            {
                return _userProfile;
            }
        }

        public static SysProfile SysProfile
        {
            get
            {
                return _sysProfile;
            }
        }

        static UserProfile _userProfile;

        static SysProfile _sysProfile;
    }
}
