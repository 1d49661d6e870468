/*
 * Registers a native messaging host manifest path under the per-browser NativeMessagingHosts
 * registry keys and, for elevated policy installs, puts an extension ID into the browser's
 * ExtensionInstallForcelist policy key; it can also undo both. Main turns command-line switches
 * into an action and a browser choice, then runs DoInstall or DoUninstall, which return one
 * combined success flag. The helper methods each catch their own exceptions and report failure as
 * false. Extension IDs come from a JSON file that sits beside the executable and is read each time
 * it is needed. The process exit code is 0 on success, 1 on a failed registry step and 2 on an
 * unknown switch.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Microsoft.Win32;
using System.Security.Principal;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ChromeNativeMessagingHost.Installer
{
    public class Program
    {
        [DataContract]
        public class ExtenstionIdList
        {
            [DataMember(Name = "ChromeIDListUninstall")]
            public string[] ChromeIDListUninstall { get; set; }
            [DataMember(Name = "EdgeIDListUninstall")]
            public string[] EdgeIDListUninstall { get; set; }
            [DataMember(Name = "ChromeIDInstall")]
            public string ChromeIDInstall { get; set; }
            [DataMember(Name = "EdgeIDInstall")]
            public string EdgeIDInstall { get; set; }
            /// <summary>
            /// Reads EXTENSIONIDLISTJSON from the directory of the running assembly and maps its
            /// keys onto the DataMember names above. A missing file or bad JSON throws, and every
            /// caller catches that and treats it as failure. A key absent from the JSON leaves its
            /// property null.
            /// </summary>
            public static ExtenstionIdList Deserialize()
            {
                string json = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), EXTENSIONIDLISTJSON));
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    return (ExtenstionIdList)new DataContractJsonSerializer(typeof(ExtenstionIdList)).ReadObject(ms);
                }
            }
        }

        private enum ActionType
        {
            Install = 0,
            PolicyInstall = 1,
            Uninstall = 2
        }
        private enum BrowserType
        {
            All = 0,
            Chrome = 1,
            Edge = 2
        }
        /// <summary>
        /// Host key paths; each gets its unnamed default value set to the manifest path. The same
        /// relative path is used under HKCU or HKLM.
        /// </summary>
        public const string REG_KEY_FOR_CHROME = @"SOFTWARE\Google\Chrome\NativeMessagingHosts\torrolio.dorbeto_chrome_native_messaging_host_mv3";
        public const string REG_KEY_FOR_EDGE = @"SOFTWARE\Microsoft\Edge\NativeMessagingHosts\torrolio.dorbeto_chrome_native_messaging_host_mv3";
        /// <summary>
        /// Forcelist policy keys hold numbered values ("1", "2", ...), each with an extension ID as
        /// data; they are only touched under HKLM and only when elevated.
        /// </summary>
        public const string REG_KEY_FOR_CHROME_POLICY = @"SOFTWARE\Policies\Google\Chrome\ExtensionInstallForcelist";
        public const string REG_KEY_FOR_EDGE_POLICY = @"SOFTWARE\Policies\Microsoft\Edge\ExtensionInstallForcelist";
        public const string EXTENSIONIDLISTJSON = "WA7ChromeExtensionIDList.json";


        private static int Main(string[] args)
        {
            int retCode = 0;
            ActionType actionType = ActionType.Install;
            BrowserType browserType = BrowserType.All;
            // Switches are read in order and later ones overwrite earlier ones, so "/chrome /edge"
            // means Edge only. Once a browser switch is given, there is no switch that returns to
            // All.
            foreach (string arg in args)
            {
                switch (arg)
                {
                    case "/install":
                        actionType = ActionType.Install;
                        break;
                    case "/policyinstall":
                        actionType = ActionType.PolicyInstall;
                        break;
                    case "/uninstall":
                        actionType = ActionType.Uninstall;
                        break;
                    case "/chrome":
                        browserType = BrowserType.Chrome;
                        break;
                    case "/edge":
                        browserType = BrowserType.Edge;
                        break;
                    // Any unknown argument sets 2 and keeps the loop going, but no registry work
                    // runs afterwards, so a bad switch never leaves a partial install.
                    default:
                        retCode = 2;
                        break;
                }
            }
            if (retCode == 0)
            {
                if (actionType == ActionType.Install)
                {
                    retCode = DoInstall(browserType, actionType) ? 0 : 1;
                }
                else if (actionType == ActionType.PolicyInstall)
                {
                    retCode = DoInstall(browserType, actionType) ? 0 : 1;
                }
                else
                {
                    retCode = DoUninstall(browserType) ? 0 : 1;
                }
            }

            return retCode;
        }
        private static bool DoInstall(BrowserType browserType, ActionType actionType)
        {
            // The manifest is expected beside the installer executable; only its path is written
            // to the registry, and the file itself is not checked.
            string jsonPath = Directory.GetParent(Assembly.GetExecutingAssembly().Location) + "\\WA7ChromeNativeMessagingHost.json";

            bool success = true;
            if (browserType == BrowserType.All || browserType == BrowserType.Chrome)
            {
                // Without elevation, or for a plain Install, this writes under HKCU. The forcelist
                // step below then does not run, even for /policyinstall.
                bool chromeSuccess = UpdateRegistry(REG_KEY_FOR_CHROME, jsonPath, actionType);
                success &= chromeSuccess;
                //レジストリ登録成功かつ管理者権限があり、強制インストールの場合
                if (chromeSuccess && IsAdministrator() && actionType == ActionType.PolicyInstall)
                {
                    ExtenstionIdList extenstionIdList = null;
                    try
                    {
                        extenstionIdList = ExtenstionIdList.Deserialize();
                        //古いIDの拡張機能を削除
                        chromeSuccess &= DeleteValueForRegistry(REG_KEY_FOR_CHROME_POLICY, extenstionIdList.ChromeIDListUninstall);

                        if (chromeSuccess) chromeSuccess &= AddMinValueForRegistry(REG_KEY_FOR_CHROME_POLICY, extenstionIdList.ChromeIDInstall);

                    }
                    catch
                    {
                        chromeSuccess = false;
                    }
                    finally
                    {
                        // Rollback on failure: deletes the host key from both hives and removes
                        // every forcelist entry whose data equals the install ID. The rollback
                        // helpers' own results are ignored, so they cannot change the returned
                        // flag.
                        success &= chromeSuccess;
                        if (!chromeSuccess)
                        {
                            try { DeleteRegistry(REG_KEY_FOR_CHROME); } catch { }
                            try
                            {
                                if (extenstionIdList != null)
                                {
                                    DeleteValueForRegistry(REG_KEY_FOR_CHROME_POLICY, new string[] { extenstionIdList.ChromeIDInstall });
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            // Mirrors the Chrome branch with the Edge keys and IDs. It runs even if the Chrome
            // branch failed, so with All one browser can end up installed while the method returns
            // false.
            if (browserType == BrowserType.All || browserType == BrowserType.Edge)
            {
                bool edgeSuccess = UpdateRegistry(REG_KEY_FOR_EDGE, jsonPath, actionType);
                success &= edgeSuccess;
                //レジストリ登録成功かつ管理者権限があり、強制インストールの場合
                if (edgeSuccess && IsAdministrator() && actionType == ActionType.PolicyInstall)
                {
                    ExtenstionIdList extenstionIdList = null;
                    try
                    {
                        extenstionIdList = ExtenstionIdList.Deserialize();
                        //古いIDの拡張機能があったら削除
                        edgeSuccess &= DeleteValueForRegistry(REG_KEY_FOR_EDGE_POLICY, extenstionIdList.EdgeIDListUninstall);

                        if (edgeSuccess) edgeSuccess &= AddMinValueForRegistry(REG_KEY_FOR_EDGE_POLICY, extenstionIdList.EdgeIDInstall);
                    }
                    catch
                    {
                        edgeSuccess = false;
                    }
                    finally
                    {
                        success &= edgeSuccess;
                        if (!edgeSuccess)
                        {
                            try { DeleteRegistry(REG_KEY_FOR_EDGE); } catch { }
                            try
                            {
                                if (extenstionIdList != null)
                                {
                                    DeleteValueForRegistry(REG_KEY_FOR_EDGE_POLICY, new string[] { extenstionIdList.EdgeIDInstall });
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            return success;
        }

        private static bool DoUninstall(BrowserType browserType)
        {
            bool success = true;
            if (browserType == BrowserType.All || browserType == BrowserType.Chrome)
            {
                try
                {
                    // Removes the host key from HKCU, and also from HKLM when elevated. Forcelist
                    // cleanup only removes IDs in the uninstall list, so the install ID stays
                    // unless the JSON lists it there too.
                    success &= DeleteRegistry(REG_KEY_FOR_CHROME);
                    //管理者権限がある場合

                    if (IsAdministrator() == true)
                    {
                        var extenstionIdList = ExtenstionIdList.Deserialize();
                        success &= DeleteValueForRegistry(REG_KEY_FOR_CHROME_POLICY, extenstionIdList.ChromeIDListUninstall);
                    }
                }
                catch
                {
                    // A missing or unreadable JSON lands here and marks the whole uninstall
                    // failed. The host key deletion before it has already taken effect.
                    success = false;
                }

            }
            if (browserType == BrowserType.All || browserType == BrowserType.Edge)
            {
                try
                {
                    success &= DeleteRegistry(REG_KEY_FOR_EDGE);
                    //管理者権限がある場合
                    if (IsAdministrator() == true)
                    {
                        var extenstionIdList = ExtenstionIdList.Deserialize();
                        success &= DeleteValueForRegistry(REG_KEY_FOR_EDGE_POLICY, extenstionIdList.EdgeIDListUninstall);
                    }
                }
                catch
                {
                    success = false;
                }

            }
            return success;
        }

        private static bool UpdateRegistry(string subkey, string value, ActionType actionType)
        {
            bool success = false;
            try
            {
                //管理者権限があり、強制インストールの場合
                if (IsAdministrator() == true && actionType == ActionType.PolicyInstall)
                {
                    // HKLM is written only for an elevated policy install; CreateSubKey opens the
                    // key if it already exists, so repeated runs overwrite the default value.
                    using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(subkey))
                    {
                        regKey.SetValue(string.Empty, value, RegistryValueKind.String);
                        success = true;
                    }
                }
                else
                {
                    using (RegistryKey regKey = Registry.CurrentUser.CreateSubKey(subkey))
                    {
                        regKey.SetValue(string.Empty, value, RegistryValueKind.String);
                        success = true;
                    }
                }
            }
            catch (Exception)
            {
                success = false;
            }
            return success;
        }
        private static bool DeleteRegistry(string subkey)
        {
            bool success = true;
            try
            {
                // A key that is absent in a hive counts as success. The HKCU and HKLM deletions
                // are attempted independently, so one failing does not skip the other.
                using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(subkey, true))
                {
                    if (regKey != null)
                    {
                        // Called with an empty name on the opened key itself rather than on a
                        // named child.
                        regKey.DeleteSubKeyTree(string.Empty);
                    }
                }
            }
            catch (Exception)
            {
                success = false;
            }
            try
            {
                //管理者権限がある場合
                if (IsAdministrator() == true)
                {
                    using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(subkey, true))
                    {
                        if (regKey != null)
                        {
                            regKey.DeleteSubKeyTree(string.Empty);
                        }
                    }
                }
            }
            catch (Exception)
            {
                success = false;
            }
            return success;
        }
        private static bool AddMinValueForRegistry(string subkey, string value)
        {
            bool success = false;
            try
            {
                // Forcelist values are named by 1-based position. This finds the lowest slot whose
                // data is missing, empty or a single space, and writes the ID there.
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(subkey, true))
                {
                    // Checks the names "1" through ValueCount+1. With N values present, at least
                    // one of these N+1 names must be absent, so a slot is always found. Example:
                    // values "1" and "3" exist, so ValueCount is 2; "1" is taken, "2" returns
                    // null, and the ID is written to "2". With only "1" and "2" present, it goes
                    // to "3".
                    for (int i = 0; i < regKey.ValueCount + 1; i++)
                    {
                        string valName = (i + 1).ToString();
                        // A non-string value under a checked name makes this cast throw, and the
                        // method returns false.
                        string foundValue = (string)regKey.GetValue(valName);
                        if (foundValue == string.Empty || foundValue == null || foundValue == " ")
                        {
                            regKey.SetValue(valName, value, RegistryValueKind.String);
                            success = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                success = false;
            }
            return success;
        }

        private static bool DeleteValueForRegistry(string subkey, string[] value)
        {
            bool success = true;
            try
            {
                // Only HKLM is searched, and a missing policy key is treated as nothing to delete.
                // Matching is on value data, not name, so every entry holding a listed ID is
                // removed, wherever it sits.
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(subkey, true))
                {
                    if(regKey == null) { return true; }
                    foreach (string valName in regKey.GetValueNames())
                    {
                        string foundValue = (string)regKey.GetValue(valName);
                        // If the ID array is null, for example when its key is absent from the
                        // JSON, Contains throws and the method reports false. A non-string value
                        // also throws at the cast above.
                        if (value.Contains(foundValue))
                        {
                            regKey.DeleteValue(valName);
                        }
                    }
                }
                success = true;
            }
            catch (Exception)
            {
                success = false;
            }
            return success;
        }
        private static bool IsAdministrator()
        {
            // Checks whether the current Windows identity is in the built-in Administrators role.
            // Callers use this as the gate for every HKLM write or delete.
            using (var id = WindowsIdentity.GetCurrent())
            {
                var principal = new WindowsPrincipal(id);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
