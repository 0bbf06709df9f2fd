/*
 * Sets machine-wide registry policy values that stop Windows from searching Windows Update for
 * device drivers. DisableDriverSearching uses CommonUtil.IsUpAndWin7System to pick one of two
 * registry layouts. When that check is false, the code walks
 * SOFTWARE\Policies\Microsoft\Windows\DriverSearching and sets two DWORD flags to 1. When it is
 * true, the code walks SOFTWARE\Microsoft\Windows\CurrentVersion\DriverSearching and sets
 * SearchOrderConfig to 0. Each walk creates any missing level and throws TelleliaFatalException as
 * soon as a level cannot be opened. The other helpers wrap common registry steps: opening a hive
 * root, opening a subkey writably, setting a value and deleting a key tree.
 */
using System;
using Microsoft.Win32;
using log4net;

using System.Security.AccessControl;

using Elvidor.Util;

namespace Elvidor.DeviceMonitor.Internal
{
    class DriverSearchingService
    {
        /// <summary>
        /// Shared by every static method here and created once in the static constructor under the
        /// "DeviceModule" logger name.
        /// </summary>
        private static ILog _logger = null;
        static DriverSearchingService()
        {
            _logger = log4net.LogManager.GetLogger("DeviceModule");
        }

        /// <summary>
        /// Exceptions thrown by either path, such as TelleliaFatalException or registry errors, are
        /// not caught here and reach the caller. Only a false return is logged.
        /// </summary>
        public static void DisableDriverSearching()
        {
            bool isWin64System = false;
            bool ok = false;

            // The result of this check is the only thing that chooses the registry layout. The
            // variable name does not change what it holds.
            isWin64System = CommonUtil.IsUpAndWin7System();
            if (isWin64System == true)
            {
                ok = DisableDriverSeraching64();
            }
            else
            {
                ok = DisableDriverSeraching32();
            }

            if (ok == false)
            {
                _logger.Debug("Disable driver searching failed!");
            }
        }

        /// <summary>
        /// Tries the 64-bit registry view first and falls back to the 32-bit view only if the first
        /// call gives null. If both give null, it logs and throws, so callers never receive null.
        /// </summary>
        private static RegistryKey RegOpenLocalMachine()
        {
            RegistryKey registryKey = null;

            registryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            if (registryKey == null)
            {
                registryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            }

            if (registryKey == null)
            {
                _logger.Error("RegOpenLocalMachine return null reference");
                throw new TelleliaFatalException("Open registry key LocalMachine failed.");
            }

            return registryKey;
        }

        /// <summary>
        /// Follows the same fallback order as RegOpenLocalMachine, but for HKEY_CURRENT_USER.
        /// </summary>
        private static RegistryKey RegOpenCurrentUser()
        {
            RegistryKey registryKey = null;

            registryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            if (registryKey == null)
            {
                registryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
            }

            if (registryKey == null)
            {
                _logger.Error("RegOpenCurrentUser return null reference");
                throw new TelleliaFatalException("Open registry key CurrentUser failed.");
            }

            return registryKey;
        }

        /// <summary>
        /// Opens the key with ReadWriteSubTree and FullControl so the caller can create child keys
        /// under it and set values on it. On an exception or a missing key it logs and returns
        /// null, and the caller decides whether that is fatal.
        /// </summary>
        private static RegistryKey RegOpenSubKey(RegistryKey root, string path)
        {
            RegistryKey registryKey = null;
            try
            {
                registryKey = root.OpenSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
            }
            catch (Exception e)
            {
                _logger.Error("RegOpenSubKey at " + root.Name + " exception " + e.Message + ". path=" + path);
                return null;
            }
            if (registryKey == null)
            {
                _logger.Error("RegOpenSubKey at " + root.Name + " null return. path=" + path);
            }
            
            return registryKey;
        }

        /// <summary>
        /// Any exception from SetValue is swallowed without logging, so the caller cannot tell
        /// whether the write happened.
        /// </summary>
        private static void RegSetValue(RegistryKey registryKey, string name, object value)
        {
            try
            {
                registryKey.SetValue(name, value);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Deletes depth-first because DeleteSubKey fails on a key that still has children. For A
        /// containing B and C, where B contains D, the order is D, B, C, then A. It stops and
        /// returns false at the first failure, and keys already deleted stay deleted.
        /// </summary>
        private static bool RecurseDeleteRegKey(RegistryKey keyParent, string subKeyName)
        {
            RegistryKey keyToDelete = CommonUtil.RegOpenSubKey(keyParent, subKeyName);

            if (keyToDelete == null)
            {
                _logger.Error("Delete an RegisteryKey '" + subKeyName + "' not exists in " + keyParent.Name);
                return false;
            }
            string[] subNames = keyToDelete.GetSubKeyNames();

            if (subNames != null && subNames.Length > 0)
            {
                foreach (string subName in subNames)
                {
                    if (!RecurseDeleteRegKey(keyToDelete, subName))
                    {
                        return false;
                    }
                }
            }
            // The handle on the key is released before its parent deletes it.
            keyToDelete.Dispose();
            try
            {
                keyParent.DeleteSubKey(subKeyName);
            }
            catch (Exception e)
            {
                _logger.Error("DeleteSubKey '" + subKeyName + "' in " + keyParent.Name + " failed. " + e.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Compares names with ==, which is an exact, case-sensitive match. It also returns false
        /// when enumeration fails, and callers then fall back to CreateSubKey, which opens the key
        /// if it already exists.
        /// </summary>
        private static bool TestHasSubRegKey(RegistryKey parent, string keyName)
        {
            string[] subKeyNames = null;
            try
            {
                subKeyNames = parent.GetSubKeyNames();
            }
            catch (Exception e)
            {
                _logger.Error("GetSubKeyNames of '" + parent.Name + "' failed. " + e.Message);
                return false;
            }
            if (subKeyNames != null)
            {
                foreach (string name in subKeyNames)
                {
                    if (keyName == name)
                    {
                        return true;
                    }
                }
            }
            return false;

        }


        /// <summary>
        /// At each level the code creates the child if it is absent and otherwise reopens it with
        /// write rights. A null at any level throws with the full path reached so far.
        /// </summary>
        private static bool DisableDriverSeraching32()
        {
            RegistryKey keyLocalMachine = CommonUtil.RegOpenLocalMachine();

            RegistryKey keySoftware;
            keySoftware = RegOpenSubKey(keyLocalMachine, "SOFTWARE");
            if (keySoftware == null)
            {
                throw new TelleliaFatalException("Open HKLM\\Software failed.");
            }

            RegistryKey keyPolicies = null;
            if (TestHasSubRegKey(keySoftware, "Policies") == false)
            {
                keyPolicies = keySoftware.CreateSubKey("Policies");
            }
            else
            {
                keyPolicies = RegOpenSubKey(keySoftware, "Policies");
            }

            if (keyPolicies == null)
            {
                throw new TelleliaFatalException("Open HKLM\\Software\\Policies failed.");
            }

            RegistryKey keyMicrosoft = null;
            if (TestHasSubRegKey(keyPolicies, "Microsoft") == false)
            {
                keyMicrosoft = keyPolicies.CreateSubKey("Microsoft");
            }
            else
            {
                keyMicrosoft = RegOpenSubKey(keyPolicies, "Microsoft");
            }
            if (keyMicrosoft == null)
            {
                throw new TelleliaFatalException("Open HKLM\\Software\\Policies\\Microsoft failed.");
            }

            RegistryKey keyWindows = null;
            if (TestHasSubRegKey(keyMicrosoft, "Windows") == false)
            {
                keyWindows = keyMicrosoft.CreateSubKey("Windows");
            }
            else
            {
                keyWindows = RegOpenSubKey(keyMicrosoft, "Windows");
            }

            if (keyWindows == null)
            {
                throw new TelleliaFatalException("Open HKLM\\Software\\Policies\\Microsoft\\Windows failed.");
            }


            RegistryKey keyDriverSearching = null;

            if (TestHasSubRegKey(keyWindows, "DriverSearching") == false)
            {
                keyDriverSearching = keyWindows.CreateSubKey("DriverSearching");
            }
            else
            {
                keyDriverSearching = RegOpenSubKey(keyWindows, "DriverSearching");
            }


            if (keyDriverSearching == null)
            {
                throw new TelleliaFatalException("Open HKLM\\Software\\Policies\\Microsoft\\Windows\\DriverSearching failed.");
            }

            // Both flags are written as DWORD 1. A SetValue failure is logged and swallowed, so
            // the method still returns true.
            Int32 value_0 = 1;
            Int32 value_1 = 1;


            try
            {
                keyDriverSearching.SetValue("DontSearchWindowsUpdate", value_1, RegistryValueKind.DWord);
                keyDriverSearching.SetValue("DontPromptForWindowsUpdate", value_0, RegistryValueKind.DWord);
            }
            catch (Exception e)
            {
                _logger.Error("DisableDriverSeraching32=> Registry SetValue except, error: " + e.Message);
            }
            // Handles are released from the innermost key outward. This is reached only when no
            // level has thrown.
            keyDriverSearching.Dispose();
            keyWindows.Dispose();
            keyMicrosoft.Dispose();
            keyPolicies.Dispose();
            keySoftware.Dispose();
            keyLocalMachine.Dispose();
            return true;
        }
        /// <summary>
        /// Uses the same create-or-open walk as the 32-bit path, but under
        /// SOFTWARE\Microsoft\Windows\CurrentVersion instead of the Policies branch.
        /// </summary>
        private static bool DisableDriverSeraching64()
        {
            RegistryKey keyLocalMachine = CommonUtil.RegOpenLocalMachine();

            RegistryKey keySoftware;
            keySoftware = RegOpenSubKey(keyLocalMachine, "SOFTWARE");
            if (keySoftware == null)
            {
                throw new TelleliaFatalException("Open HKLM\\Software failed.");
            }

            RegistryKey keyMicrosoft = null;
            if (TestHasSubRegKey(keySoftware, "Microsoft") == false)
            {
                keyMicrosoft = keySoftware.CreateSubKey("Microsoft");
            }
            else
            {
                keyMicrosoft = RegOpenSubKey(keySoftware, "Microsoft");
            }
            if (keyMicrosoft == null)
            {
                throw new TelleliaFatalException("Open HKLM\\Software\\Microsoft failed.");
            }

            RegistryKey keyWindows = null;
            if (TestHasSubRegKey(keyMicrosoft, "Windows") == false)
            {
                keyWindows = keyMicrosoft.CreateSubKey("Windows");
            }
            else
            {
                keyWindows = RegOpenSubKey(keyMicrosoft, "Windows");
            }

            if (keyWindows == null)
            {
                throw new TelleliaFatalException("Open HKLM\\Software\\Microsoft\\Windows failed.");
            }

            RegistryKey currentVersion = null;
            if (TestHasSubRegKey(keyWindows, "CurrentVersion") == false)
            {
                currentVersion = keyWindows.CreateSubKey("CurrentVersion");
            }
            else
            {
                currentVersion = RegOpenSubKey(keyWindows, "CurrentVersion");
            }
            if (currentVersion == null)
            {
                throw new TelleliaFatalException("Open HKLM\\Software\\Microsoft\\Windows\\CurrentVersion failed.");
            }

            RegistryKey keyDriverSearching = null;

            if (TestHasSubRegKey(currentVersion, "DriverSearching") == false)
            {
                keyDriverSearching = currentVersion.CreateSubKey("DriverSearching");
            }
            else
            {
                keyDriverSearching = RegOpenSubKey(currentVersion, "DriverSearching");
            }


            if (keyDriverSearching == null)
            {
                throw new TelleliaFatalException("Open HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\DriverSearching failed.");
            }


            // SearchOrderConfig is written as DWORD 0. This SetValue is not wrapped in try, so a
            // write failure propagates to DisableDriverSearching and to its caller.
            Int32 value_0 = 0;

            keyDriverSearching.SetValue("SearchOrderConfig", value_0, RegistryValueKind.DWord);



            keyDriverSearching.Dispose();
            currentVersion.Dispose();
            keyWindows.Dispose();
            keyMicrosoft.Dispose();
            keySoftware.Dispose();
            keyLocalMachine.Dispose();
            return true;
        }
    }
}
