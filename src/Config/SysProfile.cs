/*
 * Reads on/off flags from sysprofile.ini in the install folder and exposes two server-environment
 * switches built on GetBoolKey.
 */
using Elvidor.Util;

namespace Elvidor.Config
{
    class SysProfile : IniReadWrite
    {
        #region Private Field
        private string _iniFileName;
        #endregion

        #region Constructor
        public SysProfile(string installedPath)
        {
            // Debug checks that no SysProfile is installed yet and that the install folder exists.
            AppDiag.DebugAssert(ConfigService.SysProfile == null);
            AppDiag.DebugAssert(installedPath != null);
            AppDiag.DebugAssert(System.IO.Directory.Exists(installedPath));

            _iniFileName = System.IO.Path.Combine(installedPath, "sysprofile.ini");
        }
        #endregion

        #region Peek Interface


        public bool IsDebugWebServer()
        {
            return GetBoolKey("options", "debug_server_env");
        }

        public bool IsGammaWebServer()
        {
            return GetBoolKey("options", "gamma_server_env");
        }

        #endregion

        public bool GetBoolKey(string Section, string Key)
        {
            string iniKeyValue = IniReadWrite.IniReadValue(Section, Key, _iniFileName);

            // Only the exact string "1" counts as true; "true", a missing key or an empty value
            // give false.
            return iniKeyValue == "1";
        }

    }
}
