/*
 * Runs the two native messaging host installers and reads the registry to see which keys under the
 * current user and local machine they create, fill or remove. The constructor passes each of the
 * nine Touched keys to Save, which captures an existing key before deleting it and queues an undo
 * action in restore. Dispose runs those actions newest first. Expected extension IDs and file
 * names come from the JSON lists beside the installers in Programs.BinDir, and Manifest checks the
 * manifest file that a host key must point at. Tests cover current-user install, local-machine
 * policy install, uninstall, the /chrome switch, replacement of old listed IDs, and exit code 2
 * for an unknown argument.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

namespace DorbeTo.Tests.HostInstallers
{
    /// <summary>
    /// 拡張ホストのインストーラ(Chrome/Edge、Firefox)を、利用者と同じく出力フォルダを作業フォルダにして実行し、
    /// 結果をレジストリで確かめる。触るキーは試験の前に保存して消し、試験の後で元に戻す。
    /// </summary>
    public class HostInstallerTests : IDisposable
    {
        private const string Chrome = "WA7ChromeNativeMessagingHost.Installer.exe", Firefox = "WA7FirefoxNativeMessagingHost.Installer.exe";
        private const string ChromeHost = @"SOFTWARE\Google\Chrome\NativeMessagingHosts\torrolio.dorbeto_chrome_native_messaging_host_mv3";
        private const string EdgeHost = @"SOFTWARE\Microsoft\Edge\NativeMessagingHosts\torrolio.dorbeto_chrome_native_messaging_host_mv3";
        private const string ChromePolicy = @"SOFTWARE\Policies\Google\Chrome\ExtensionInstallForcelist";
        private const string EdgePolicy = @"SOFTWARE\Policies\Microsoft\Edge\ExtensionInstallForcelist";
        private const string FirefoxHost = @"SOFTWARE\Mozilla\NativeMessagingHosts\torrolio.dorbeto_firefox_native_messaging_host_mv2";
        private const string FirefoxPolicy = @"SOFTWARE\Policies\Mozilla\Firefox";
        /// <summary>
        /// Ends with a backslash so an extension ID can be appended to name its settings key.
        /// </summary>
        private const string FirefoxSettings = FirefoxPolicy + @"\ExtensionSettings\";

        private static readonly RegistryKey CU = Registry.CurrentUser, LM = Registry.LocalMachine;

        /// <summary>
        /// The last test also uses this list to check that a refused run created none of these
        /// keys.
        /// </summary>
        private static readonly Tuple<RegistryKey, string>[] Touched =
        {
            Tuple.Create(CU, ChromeHost), Tuple.Create(CU, EdgeHost), Tuple.Create(LM, ChromeHost), Tuple.Create(LM, EdgeHost),
            Tuple.Create(LM, ChromePolicy), Tuple.Create(LM, EdgePolicy), Tuple.Create(CU, FirefoxHost), Tuple.Create(LM, FirefoxHost),
            Tuple.Create(LM, FirefoxPolicy),
        };

        private readonly List<Action> restore = new List<Action>();

        /// <summary>
        /// Static initializers run in textual order, so both lists are loaded before the ID fields
        /// that follow read from them.
        /// </summary>
        private static readonly Dictionary<string, object> ChromeList = Json("WA7ChromeExtensionIDList.json"), FirefoxList = Json("WA7FirefoxExtensionFilenameList.json");
        private static readonly string ChromeId = (string)ChromeList["ChromeIDInstall"], EdgeId = (string)ChromeList["EdgeIDInstall"], FirefoxId = (string)FirefoxList["FirefoxIDLocked"];

        public HostInstallerTests()
        {
            foreach (var key in Touched)
            {
                Save(key.Item1, key.Item2);
            }
        }

        public void Dispose()
        {
            for (int i = restore.Count - 1; i >= 0; i--)
            {
                restore[i]();
            }
        }

        /// <summary>
        /// キーを保存して消す。無かったキーは、元に戻すとき無かった一番上の親から消す。
        /// </summary>
        private void Save(RegistryKey hive, string path)
        {
            // Each prefix of the path is checked, from the top segment down. Example: if
            // SOFTWARE\Policies\Google is missing, the first two prefixes exist and the third does
            // not. The undo then deletes SOFTWARE\Policies\Google, along with whatever an
            // installer put under it.
            string[] parts = path.Split('\\');
            for (int i = 1; i <= parts.Length; i++)
            {
                string sub = string.Join("\\", parts, 0, i);
                using (var key = hive.OpenSubKey(sub))
                {
                    if (key == null)
                    {
                        restore.Add(() => hive.DeleteSubKeyTree(sub, false));
                        // Nothing exists below a missing prefix, so there is nothing to delete
                        // now.
                        return;
                    }
                    if (i == parts.Length)
                    {
                        // Captured only for the full path, after every ancestor was found.
                        var recreate = Snapshot(key, hive, path);
                        // Deleting first drops anything an installer added before the captured
                        // tree is rebuilt; false keeps this from throwing if the key is already
                        // gone.
                        restore.Add(() => { hive.DeleteSubKeyTree(path, false); recreate(); });
                    }
                }
            }
            // Reached only when the full key exists.
            hive.DeleteSubKeyTree(path);
        }

        /// <summary>
        /// Values and subkeys are captured eagerly with ToList while the key is open. The returned
        /// action rebuilds this key with each value's original kind, then runs the children's
        /// actions, so each parent exists before its children.
        /// </summary>
        private static Action Snapshot(RegistryKey key, RegistryKey hive, string path)
        {
            var values = key.GetValueNames().Select(n => Tuple.Create(n, key.GetValue(n), key.GetValueKind(n))).ToList();
            // Each subkey is opened, captured recursively and disposed at once.
            var subs = key.GetSubKeyNames().Select(n => { using (var sub = key.OpenSubKey(n)) return Snapshot(sub, hive, path + "\\" + n); }).ToList();
            return () =>
            {
                using (var created = hive.CreateSubKey(path))
                {
                    values.ForEach(v => created.SetValue(v.Item1, v.Item2, v.Item3));
                }
                subs.ForEach(s => s());
            };
        }

        private static int Run(string exe, string arguments = "", string workDir = null)
        {
            // Standard input is null and both outputs are discarded; only the exit code is
            // returned.
            return Programs.Run(exe, arguments, null, out _, out _, workDir);
        }

        private static object Value(RegistryKey hive, string path, string name = "")
        {
            // Returns null when the key is missing; the empty name reads the default value.
            using (var key = hive.OpenSubKey(path)) return key?.GetValue(name);
        }

        private static bool Exists(RegistryKey hive, string path)
        {
            using (var key = hive.OpenSubKey(path)) return key != null;
        }

        private static string[] ValueNames(RegistryKey hive, string path)
        {
            // Names come back sorted. The key must exist.
            using (var key = hive.OpenSubKey(path)) return key.GetValueNames().OrderBy(n => n).ToArray();
        }

        private static void Set(string path, params string[] nameValues)
        {
            using (var key = LM.CreateSubKey(path))
            {
                // Arguments alternate name and value, so their count must be even.
                for (int i = 0; i < nameValues.Length; i += 2) key.SetValue(nameValues[i], nameValues[i + 1]);
            }
        }

        private static Dictionary<string, object> Json(string file)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Programs.BinDir, file)));
        }

        private static string[] List(Dictionary<string, object> json, string name)
        {
            // Each item of the JSON array must be a string.
            return ((IEnumerable)json[name]).Cast<string>().ToArray();
        }

        /// <summary>
        /// 書かれるはずのパス(Windows 形式の区切り)。そこにあるマニフェストがこのホストを名指し、横のホストを指すこと
        /// </summary>
        private static string Manifest(string file, string hostKey)
        {
            var json = Json(file);
            // The manifest's name must equal the last segment of the host key.
            Assert.Equal(hostKey.Substring(hostKey.LastIndexOf('\\') + 1), json["name"]);
            Assert.Equal("stdio", json["type"]);
            // The manifest's path is resolved against BinDir.
            Assert.True(File.Exists(Path.Combine(Programs.BinDir, (string)json["path"])));
            // Joined with a backslash so it compares equal to the path the installer writes.
            return Programs.BinDir + "\\" + file;
        }

        [Fact]
        public void ChromeInstallPointsBothBrowsersAtTheManifestUnderCurrentUser()
        {
            Assert.Equal(0, Run(Chrome, "/install"));
            string manifest = Manifest("WA7ChromeNativeMessagingHost.json", ChromeHost);
            Assert.Equal(manifest, Value(CU, ChromeHost));
            Assert.Equal(manifest, Value(CU, EdgeHost));
            // A plain install writes only under the current user.
            Assert.False(Exists(LM, ChromeHost) || Exists(LM, EdgeHost) || Exists(LM, ChromePolicy));
            Assert.Equal(new[] { "chrome-extension://" + ChromeId + "/", "chrome-extension://" + EdgeId + "/" },
                List(Json("WA7ChromeNativeMessagingHost.json"), "allowed_origins"));
        }

        /// <summary>
        /// セットアップのように別の作業フォルダから起動しても、ID リストはインストーラの横から読む
        /// </summary>
        [Fact]
        public void ChromePolicyInstallWritesLocalMachineAndForcesTheExtension()
        {
            // Run from the temporary folder, so the ID list must be found beside the installer,
            // not in the working directory.
            Assert.Equal(0, Run(Chrome, "/policyinstall", Path.GetTempPath()));
            string manifest = Programs.BinDir + "\\WA7ChromeNativeMessagingHost.json";
            Assert.Equal(manifest, Value(LM, ChromeHost));
            Assert.Equal(manifest, Value(LM, EdgeHost));
            // The forced ID is stored under the value name "1".
            Assert.Equal(ChromeId, Value(LM, ChromePolicy, "1"));
            Assert.Equal(EdgeId, Value(LM, EdgePolicy, "1"));
            Assert.False(Exists(CU, ChromeHost) || Exists(CU, EdgeHost));
        }

        [Fact]
        public void ChromeUninstallRemovesKeysAndListedIds()
        {
            Assert.Equal(0, Run(Chrome, "/install"));
            Assert.Equal(0, Run(Chrome, "/policyinstall"));
            Assert.Equal(0, Run(Chrome, "/uninstall"));
            Assert.False(Exists(CU, ChromeHost) || Exists(CU, EdgeHost) || Exists(LM, ChromeHost) || Exists(LM, EdgeHost));
            // ValueNames needs the key to exist, so these lines also require both policy keys to
            // remain, with only their values removed.
            Assert.Empty(ValueNames(LM, ChromePolicy));
            Assert.Empty(ValueNames(LM, EdgePolicy));
        }

        [Fact]
        public void FirefoxInstallPointsAtTheManifestUnderCurrentUser()
        {
            // With no argument, the results must match a current-user install.
            Assert.Equal(0, Run(Firefox));
            Assert.Equal(Manifest("WA7FirefoxNativeMessagingHost.json", FirefoxHost), Value(CU, FirefoxHost));
            Assert.False(Exists(LM, FirefoxHost) || Exists(LM, FirefoxPolicy));
            Assert.Equal(new[] { FirefoxId }, List(Json("WA7FirefoxNativeMessagingHost.json"), "allowed_extensions"));
        }

        /// <summary>
        /// 別の作業フォルダから起動しても、ファイル名リストはインストーラの横から読む
        /// </summary>
        [Fact]
        public void FirefoxPolicyInstallForcesTheExtensionFile()
        {
            Assert.Equal(0, Run(Firefox, "/policyinstall", Path.GetTempPath()));
            Assert.Equal(Programs.BinDir + "\\WA7FirefoxNativeMessagingHost.json", Value(LM, FirefoxHost));
            Assert.Equal("force_installed", Value(LM, FirefoxSettings + FirefoxId, "installation_mode"));
            // The install file lies in the parent folder of BinDir and is named by the list's
            // FirefoxFilenameInstall entry.
            string file = Path.Combine(Path.GetDirectoryName(Programs.BinDir), (string)FirefoxList["FirefoxFilenameInstall"]);
            Assert.Equal("file:///" + file, Value(LM, FirefoxSettings + FirefoxId, "install_url"));
            Assert.False(Exists(CU, FirefoxHost));
        }

        [Fact]
        public void FirefoxUninstallRemovesKeysAndListedIds()
        {
            Assert.Equal(0, Run(Firefox, "/install"));
            Assert.Equal(0, Run(Firefox, "/policyinstall"));
            Assert.Equal(0, Run(Firefox, "/uninstall"));
            Assert.False(Exists(CU, FirefoxHost) || Exists(LM, FirefoxHost) || Exists(LM, FirefoxSettings + FirefoxId));
        }

        [Fact]
        public void ChromeSwitchTouchesOnlyChromeKeys()
        {
            Assert.Equal(0, Run(Chrome, "/install"));
            // /chrome limits the uninstall to the Chrome host key, so the Edge key stays.
            Assert.Equal(0, Run(Chrome, "/uninstall /chrome"));
            Assert.False(Exists(CU, ChromeHost));
            Assert.True(Exists(CU, EdgeHost));

            Assert.Equal(0, Run(Chrome, "/policyinstall /chrome"));
            Assert.Equal(ChromeId, Value(LM, ChromePolicy, "1"));
            Assert.True(Exists(LM, ChromeHost));
            Assert.False(Exists(LM, EdgeHost) || Exists(LM, EdgePolicy));
        }

        [Fact]
        public void PolicyInstallRemovesOldListedIdsAndKeepsOtherValues()
        {
            string other = "abcdefghijklmnopabcdefghijklmnop;https://example.com/update.xml";
            // Value 1 is an unlisted entry with an update address, value 2 is an ID from the
            // uninstall list, and value 3 is another unlisted ID.
            Set(ChromePolicy, "1", other, "2", List(ChromeList, "ChromeIDListUninstall")[0], "3", "ponmlkjihgfedcbaponmlkjihgfedcba");
            Assert.Equal(0, Run(Chrome, "/policyinstall /chrome"));
            // The listed old ID is gone and ChromeId now sits under name 2, while values 1 and 3
            // are unchanged.
            Assert.Equal(new[] { "1", "2", "3" }, ValueNames(LM, ChromePolicy));
            Assert.Equal(new object[] { other, ChromeId, "ponmlkjihgfedcbaponmlkjihgfedcba" },
                new[] { "1", "2", "3" }.Select(n => Value(LM, ChromePolicy, n)));

            string oldId = List(FirefoxList, "FirefoxIDListUnlocked")[0];
            // Install value 1 names a file from the uninstall list in another folder; value 2 and
            // the second extension ID are unlisted and must survive.
            Set(FirefoxPolicy + @"\Extensions\Install", "1", @"C:\Old\" + List(FirefoxList, "FirefoxFilenameListUninstall")[0], "2", @"C:\Other\other.xpi");
            Set(FirefoxPolicy + @"\Extensions\Locked", "1", oldId, "2", "other@example.com");
            Set(FirefoxSettings + oldId, "installation_mode", "force_installed");
            Set(FirefoxSettings + "other@example.com", "installation_mode", "allowed");
            Assert.Equal(0, Run(Firefox, "/policyinstall"));
            Assert.Equal(new[] { "2" }, ValueNames(LM, FirefoxPolicy + @"\Extensions\Install"));
            Assert.Equal(new[] { "2" }, ValueNames(LM, FirefoxPolicy + @"\Extensions\Locked"));
            Assert.False(Exists(LM, FirefoxSettings + oldId));
            Assert.Equal("allowed", Value(LM, FirefoxSettings + "other@example.com", "installation_mode"));
            Assert.Equal("force_installed", Value(LM, FirefoxSettings + FirefoxId, "installation_mode"));
        }

        [Fact]
        public void UnknownArgumentExitsTwoAndWritesNothing()
        {
            Assert.Equal(2, Run(Chrome, "/install /bogus"));
            Assert.Equal(2, Run(Firefox, "/bogus"));
            // None of the touched keys exists afterwards, since the constructor deleted them all
            // and the refused runs wrote nothing.
            Assert.DoesNotContain(Touched, key => Exists(key.Item1, key.Item2));
        }
    }
}
