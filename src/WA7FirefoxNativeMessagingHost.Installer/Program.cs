/*
 * Registers a native messaging host for the browser through the Windows registry, and in policy
 * mode also sets up a force-installed extension. Main maps a command-line switch to DoInstall or
 * DoUninstall and turns their boolean result into an exit code. Install writes the path of a host
 * manifest JSON beside the executable as the default value of REG_KEY, under HKEY_LOCAL_MACHINE
 * when run elevated with /policyinstall and under HKEY_CURRENT_USER otherwise. The policy path
 * reads a list file beside the executable, clears earlier extension entries with
 * CleanupOldExtensionRegistry, then writes ExtensionSettings for the current ID; on failure,
 * finally deletes REG_KEY and the policy entries the list names.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Linq;
using System.Reflection;

using Microsoft.Win32;
using System.Runtime.Serialization;

namespace FirefoxNativeMessagingHost.Installer
{
    public class Program
    {
        //You need install executable as "64-bit"
        public const string REG_KEY = @"SOFTWARE\Mozilla\NativeMessagingHosts\torrolio.dorbeto_firefox_native_messaging_host_mv2";

        /// <summary>
        /// These policy subkeys hold numbered values that list installs and locks;
        /// DeleteValueForRegistry matches them by the ending of their data, not by value name.
        /// </summary>
        public const string REG_KEY_FOR_FIREFOX_POLICY = @"SOFTWARE\Policies\Mozilla\Firefox\Extensions\" + "Install";
        public const string REG_KEY_FOR_FIREFOX_POLICY_LOCKED = @"SOFTWARE\Policies\Mozilla\Firefox\Extensions\" + "Locked";
        /// <summary>
        /// Each extension gets its own subkey here, named by its ID, holding installation_mode and
        /// install_url.
        /// </summary>
        public const string REG_KEY_FOR_FIREFOX_POLICY_EXTENSIONSETTINGS = @"SOFTWARE\Policies\Mozilla\Firefox\" + "ExtensionSettings";
        /// <summary>
        /// Looked up in the executable's own folder by ExtenstionFilenameList.Deserialize.
        /// </summary>
        public const string EXTENSIONFILENAMELISTJSON = "WA7FirefoxExtensionFilenameList.json";

        /// <summary>
        /// Exit codes are 0 on success, 1 when install or uninstall reports failure and 2 for an
        /// unrecognised first switch. No argument behaves like /install, and arguments after the
        /// first are ignored.
        /// </summary>
        private static int Main(string[] args)
        {
            int ret = 0;

            if (args.Length == 0)
            {
                ret = DoInstall(false) ? 0 : 1;
            }

            if (args.Length > 0)
            {
                switch (args[0])
                {
                    case "/install":
                        ret = DoInstall(false) ? 0 : 1;
                        break;
                    case "/policyinstall":
                        // The machine-wide path is taken only if the process is also elevated;
                        // otherwise DoInstall writes the per-user key.
                        ret = DoInstall(true) ? 0 : 1;
                        break;
                    case "/uninstall":
                        ret = DoUninstall() ? 0 : 1;
                        break;
                    default:
                        ret = 2;
                        break;

                }
            }
            return ret;
        }

        private static bool DoInstall(bool autoInstall)
        {
            bool ret = true;
            // The manifest is expected in the executable's folder; only its path is written and
            // the file itself is not checked.
            var jsonPath = Directory.GetParent(Assembly.GetExecutingAssembly().Location)?.ToString() + "\\WA7FirefoxNativeMessagingHost.json";
            // Declared outside the try so the finally block can tell whether the list was loaded
            // and roll back the policy entries it names.
            ExtenstionFilenameList data = null;
            try
            {
                //次にFirefox用キーを作成する
                if (IsAdministrator() && autoInstall)
                {
                    using (RegistryKey root = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(REG_KEY))
                    {
                        root.SetValue(string.Empty, jsonPath, RegistryValueKind.String);
                        ret &= true;
                    }

                    if (ret)
                    {
                        // Throws if the list file is missing or malformed, which lands in the
                        // catch and sets ret to false.
                        data = ExtenstionFilenameList.Deserialize();

                        //拡張IDが存在すれば
                        if (!string.IsNullOrEmpty(data.FirefoxIDLocked))
                        {
                            //リストにある以前のFirefox拡張IDを全て削除してから、今回の拡張IDを追加

                            ret &= CleanupOldExtensionRegistry(data);

                            // Two levels above the executable, e.g. C:\App\bin\setup.exe gives
                            // C:\App, which is where the extension file is looked for.
                            string folder = Directory.GetParent(Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName).FullName;
                            if (ret)
                            {
                                using (RegistryKey rootFirefox = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(Path.Combine(REG_KEY_FOR_FIREFOX_POLICY_EXTENSIONSETTINGS, data.FirefoxIDLocked)))
                                {
                                    rootFirefox.SetValue("installation_mode", "force_installed", RegistryValueKind.String);
                                    //下記は、FireFox拡張UUIDに日本語ディレクトリが含まれるとパスとして認識しない設定である。英語を含めた場合の影響は未知
                                    rootFirefox.SetValue("install_url", "file:///" + Path.Combine(folder, data.FirefoxFilenameInstall), RegistryValueKind.String);
                                }
                            }
                        }
                        else
                        {
                            // Without an ID there is nothing to force-install, so the failure
                            // makes finally remove the machine key written above.
                            ret = false;
                        }
                    }
                }
                else
                {
                    using (RegistryKey root = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(REG_KEY))
                    {
                        root.SetValue(string.Empty, jsonPath, RegistryValueKind.String);
                        ret &= true;
                    }
                }
            }
            catch (Exception)
            {
                ret = false;
            }
            finally
            {
                //失敗時
                if (!ret)
                {
                    // DeleteRegistry removes REG_KEY from HKEY_CURRENT_USER and, when elevated,
                    // from HKEY_LOCAL_MACHINE, so this undoes either install branch.
                    DeleteRegistry(REG_KEY);

                    //deleteする
                    if (data != null && IsAdministrator() && autoInstall)
                    {
                        // Each rollback step has its own empty catch so one failing deletion does
                        // not stop the others; the result is already false either way.
                        try
                        {
                            if (!string.IsNullOrEmpty(data.FirefoxIDLocked))
                            {
                                DeleteRegistry(Path.Combine(REG_KEY_FOR_FIREFOX_POLICY_EXTENSIONSETTINGS, data.FirefoxIDLocked));
                            }
                        }
                        catch
                        { }
                        try
                        {
                            DeleteValueForRegistry(REG_KEY_FOR_FIREFOX_POLICY, data.FirefoxFilenameListUninstall);
                        }
                        catch
                        { }
                        try
                        {
                            DeleteValueForRegistry(REG_KEY_FOR_FIREFOX_POLICY_LOCKED, data.FirefoxIDListUnlocked);
                        }
                        catch
                        { }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Removes the host key from the current user and, when elevated, from the machine, then
        /// for elevated runs also clears the policy entries the list file names. A missing or
        /// unreadable list file throws and makes the result false.
        /// </summary>
        private static bool DoUninstall()
        {
            bool ret = true;
            try
            {
                //以前使用したHKEY_CURRENT_USERの同Key削除
                ret &= DeleteRegistry(REG_KEY);

                //今後HKEY_LOCAL_MACHINEで動くタイミングがあるかもしれないので、移行処理と同様にするもの、全てのキーはなくても続行可能と想定されるので、sudo で動くときは残留していると不味い
                if (IsAdministrator())
                {
                    var data = ExtenstionFilenameList.Deserialize();
                    ret &= CleanupOldExtensionRegistry(data);
                }
            }
            catch
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// ポリシーのインストール一覧、ロック一覧と、以前使用した拡張の設定を削除する
        /// </summary>
        /// <param name="data">保管しているIDや入れていた拡張など</param>
        private static bool CleanupOldExtensionRegistry(ExtenstionFilenameList data)
        {
            // Every step runs even after an earlier one fails; ret only records that at least one
            // failed.
            bool ret = true;

            //ポリシーによるインストール一覧、ロック一覧は確実に消しておく
            ret &= DeleteValueForRegistry(REG_KEY_FOR_FIREFOX_POLICY, data.FirefoxFilenameListUninstall);
            ret &= DeleteValueForRegistry(REG_KEY_FOR_FIREFOX_POLICY_LOCKED, data.FirefoxIDListUnlocked);

            //前回-今回インストールまで使っていた拡張の設定を削除する
            foreach (string lastID in data.FirefoxIDListUnlocked)
            {
                // Each ID is deleted in its own try, so one failure still lets the remaining IDs
                // be processed.
                try
                {
                    if (!string.IsNullOrEmpty(lastID))
                    {
                        ret &= DeleteRegistry(Path.Combine(REG_KEY_FOR_FIREFOX_POLICY_EXTENSIONSETTINGS, lastID));
                    }
                }
                catch (Exception)
                {
                    ret = false;
                }
            }

            return ret;
        }
        /// <summary>
        /// Deletes the subkey tree from the current-user hive and, only when elevated, from the
        /// machine hive. A key that does not exist counts as success, and a failure in one hive
        /// does not skip the other.
        /// </summary>
        private static bool DeleteRegistry(string subkey)
        {
            bool ret = true;
            //以前使用したHKEY_CURRENT_USERの同Key削除
            try
            {
                using (RegistryKey root = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subkey, true))
                {
                    if (root != null)
                    {
                        root.DeleteSubKeyTree(string.Empty);
                        ret &= true;
                    }
                }
            }
            catch (Exception)
            {
                ret = false;
            }

            //今後HKEY_LOCAL_MACHINEで動くタイミングがあるかもしれないので、移行処理と同様にしておく、HKEY_LOCAL_MACHINEキーはなくても続行可能なの余裕で処理
            try
            {
                if (IsAdministrator())
                {
                    using (RegistryKey root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subkey, true))
                    {
                        if (root != null)
                        {
                            root.DeleteSubKeyTree(string.Empty);
                            ret &= true;
                        }
                    }
                }
            }
            catch (Exception)
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Data contract for the list file; each property binds to the JSON key named in its
        /// DataMember attribute.
        /// </summary>
        [DataContract]
        public class ExtenstionFilenameList
        {
            /// <summary>
            /// 削除相当のキーはレコードのリスト、存在検査は別途行う
            /// </summary>
            [DataMember(Name = "FirefoxFilenameListUninstall")]
            public string[] FirefoxFilenameListUninstall { get; set; }

            /// <summary>
            /// インストールする拡張のファイル名
            /// </summary>
            [DataMember(Name = "FirefoxFilenameInstall")]
            public string FirefoxFilenameInstall { get; set; }

            /// <summary>
            /// 削除相当のキーはレコードのリスト、存在検査は別途行う
            /// </summary>
            [DataMember(Name = "FirefoxIDListUnlocked")]
            public string[] FirefoxIDListUnlocked { get; set; }

            /// <summary>
            /// 拡張ID
            /// </summary>
            [DataMember(Name = "FirefoxIDLocked")]
            public string FirefoxIDLocked { get; set; }

            /// <summary>
            /// Reads the file as text and re-encodes it as UTF-8 because the serializer reads from
            /// a stream; a missing file or invalid JSON throws to the caller.
            /// </summary>
            public static ExtenstionFilenameList Deserialize()
            {
                //インストーラと同じフォルダのファイルから文字列を読み取る
                var jsonString = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), EXTENSIONFILENAMELISTJSON));

                //Jsonシリアライズ
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonString)))
                {
                    // DataContractJsonSerializerオブジェクトを作成
                    // Jsonデータを操作するクラス
                    var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(ExtenstionFilenameList));

                    // Jsonをオブジェクト型に変換する
                    return (ExtenstionFilenameList)serializer.ReadObject(ms);
                }
            }
        }

        private static bool AddMinValueForRegistry(string subkey, string value)
        {
            bool ret = false;
            try
            {
                using (RegistryKey root = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(subkey, true))
                {
                    int valuesCount = root.ValueCount;
                    //文字列無しか空白になっているレコードがあればスキップし続ける
                    for (int i = 0; i < valuesCount + 1; i++)
                    {
                        const int firstval = 1;
                        var setval = (i + firstval).ToString(); 
                        string currentval = (string)root.GetValue(setval);
                        //空きレコードがあれば書き込み
                        if (currentval == string.Empty || currentval == null || currentval == " ")
                        {
                            root.SetValue(setval, value, RegistryValueKind.String);
                            ret = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Removes every value in the HKEY_LOCAL_MACHINE subkey whose data ends with any non-empty
        /// entry of value, e.g. data C:\App\a.xpi is removed by the entry a.xpi. A subkey that does
        /// not exist counts as success.
        /// </summary>
        private static bool DeleteValueForRegistry(string subkey, string[] value)
        {
            bool ret = false;
            try
            {
                using (RegistryKey root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subkey, true))
                {
                    if (root == null)
                    {
                        return true;
                    }

                    // Names are fetched up front so that deleting values inside the loop does not
                    // disturb the enumeration.
                    string[] valueNames = root.GetValueNames();
                    foreach (string valueName in valueNames)
                    {
                        string valueValue = (string)root.GetValue(valueName);
                        if (valueName != null && value.Any(v => !string.IsNullOrEmpty(v) && valueValue.EndsWith(v)))
                        {
                            root.DeleteValue(valueName);
                        }
                    }
                }
                ret = true;
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Refer source
        ///   https://www.atmarkit.co.jp/fdotnet/dotnettips/705adminperm/adminperm.htmlp
        ///   Microsoft.VisualStudio.Shell.VsShellUtilities
        ///   (Microsoft.VisualStudio.Shell.15.0)
        ///   Microsoft.VisualStudio.Shell.VsShellUtilities.IsInAutomationFunction(IServiceProvider)
        ///   </summary>
        private static bool IsAdministrator()
        {
            // True only when the current token holds the Administrators role; under UAC, a
            // non-elevated process run by an administrator returns false.
            using (WindowsIdentity wi = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal wp = new WindowsPrincipal(wi);
                //管理者権限の有無を返す
                return wp.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
