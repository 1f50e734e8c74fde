using System;
using System.IO;
using Microsoft.Win32;
using ASWixCustomActions.Scripts;
using Xunit;

namespace ASWixCustomActions.Tests
{
    /// <summary>
    /// The managed shell-extension handlers of an install, and where an uninstall points the
    /// handlers and file associations.
    /// </summary>
    public class FileAssociationTests : CustomActionTest
    {
        /// <summary>
        /// Install and a final uninstall are each expected to delete this CLSID key from both views
        /// once its InprocServer32 is set.
        /// </summary>
        private const String kNativeHandler = @"CLSID\{C39BA951-C986-4ba8-A082-AB6B92EEA2C7}";
        private const String kTordarelKey = @"SOFTWARE\Tordarel Technologies";
        private const String kTordarelIncKey = @"SOFTWARE\Tordarel Technologies Inc.";
        /// <summary>
        /// Each pair is a handler name, which follows "AS.ShellExtensions." in the ProgId, and the
        /// handler's CLSID; every assertion loops over all four.
        /// </summary>
        private static readonly String[][] kHandlers =
        {
            new[] { "ProjectIconHandler", "{915BF03A-8880-4C5D-B563-7470D99C8E8D}" },
            new[] { "ProjectInfoTipHandler", "{447FDCD4-6FFA-49A1-8201-EE874432A625}" },
            new[] { "CatalogueIconHandler", "{CD81524D-E0B4-4E7A-9026-8E0F0ECB97A9}" },
            new[] { "CatalogueInfoTipHandler", "{8E66EB18-B30E-4234-B9F7-B8B05F439BC2}" },
        };

        private String InstallPath(String a_version)
        {
            // The path ends with "/" so assertions can append file names; "9.0.0.2034" gives
            // m_root + "/AS 9.0.0.2034/".
            return Path.Combine(m_root, "AS " + a_version) + "/";
        }

        /// <summary>
        /// Registers an installation the way GetListVersionPaths reads it.
        /// </summary>
        private String RegisterInstallation(String a_vendorKey, String a_version, bool a_win64)
        {
            // For example, "SOFTWARE\Tordarel Technologies\Automation Studio 8.0.1.1034" gets the
            // values Version and AS_Install_Path, in the view chosen by a_win64.
            String key = a_vendorKey + @"\Automation Studio " + a_version;
            SetupRegistryUtil.SetValue(RegistryHive.LocalMachine, key, "Version", a_version, a_win64);
            SetupRegistryUtil.SetValue(RegistryHive.LocalMachine, key, "AS_Install_Path", InstallPath(a_version), a_win64);
            return InstallPath(a_version);
        }

        private static String ClassesRootValue(String a_key)
        {
            // Gives the key's default value, or null when the key is missing; the cast expects a
            // string value.
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(a_key))
            {
                return key == null ? null : (String)key.GetValue("");
            }
        }

        private void AssertHandlersRemoved()
        {
            // Four handlers times two views gives sixteen checks, on both the ProgId key and the
            // CLSID key.
            foreach (String[] handler in kHandlers)
            {
                foreach (bool win64 in new[] { true, false })
                {
                    Assert.False(Directory.Exists(StubKey("AS.ShellExtensions." + handler[0], win64)));
                    Assert.False(Directory.Exists(StubKey(@"CLSID\" + handler[1], win64)));
                }
            }
        }

        [Fact]
        public void InstallRegistersTheManagedHandlers()
        {
            // The native handler is registered first so the test can see that install removes it.
            SetupRegistryUtil.SetBothValues(RegistryHive.ClassesRoot, kNativeHandler + @"\InprocServer32", "", "asiconhandler.dll");

            Install("Pro");

            foreach (String[] handler in kHandlers)
            {
                String server = @"CLSID\" + handler[1] + @"\InprocServer32";
                Assert.Equal(handler[1], StubValue("AS.ShellExtensions." + handler[0] + @"\CLSID", "", true));
                Assert.Equal("AS.ShellExtensions." + handler[0], StubValue(@"CLSID\" + handler[1] + @"\ProgId", "", false));
                Assert.Equal("mscoree.dll", StubValue(server, "", true));
                Assert.Equal("file:///" + m_installDir + "x86/AS.ShellExtensions.DLL", StubValue(server, "CodeBase", false));
                Assert.Equal("file:///" + m_installDir + "x64/AS.ShellExtensions.DLL", StubValue(server, "CodeBase", true));
                Assert.Equal("file:///" + m_installDir + "x64/AS.ShellExtensions.DLL", StubValue(server + @"\1.0.0.0", "CodeBase", true));
            }
            Assert.False(Directory.Exists(StubKey(kNativeHandler, true)));
            Assert.False(Directory.Exists(StubKey(kNativeHandler, false)));
        }

        /// <summary>
        /// The newest 7.x or later installation gets the handlers, but never the version being
        /// removed nor a malformed one. The version selector is then left as it is.
        /// </summary>
        [Fact]
        public void UninstallPointsTheHandlersAtTheNewestRemaining7x()
        {
            // 9.0.0.2034 is the version being removed and 10.x.0.1034 has a part that isn't a
            // number, so neither is used. 8.0.1.1034, under the "Inc." key and in the 32-bit view,
            // beats 7.1.0.3034.
            RegisterInstallation(kTordarelKey, "9.0.0.2034", true);
            RegisterInstallation(kTordarelKey, "10.x.0.1034", true);
            String newest = RegisterInstallation(kTordarelIncKey, "8.0.1.1034", false);
            RegisterInstallation(kTordarelKey, "7.1.0.3034", true);
            // Set beforehand so that the last assertion can show the uninstall left it unchanged.
            Registry.ClassesRoot.CreateSubKey(@"ASVersionSelector.Document\shell\open\command").SetValue("", "selector");

            Uninstall("Pro", "9.0.0.2034");

            foreach (String[] handler in kHandlers)
            {
                String server = @"CLSID\" + handler[1] + @"\InprocServer32";
                Assert.Equal("file:///" + newest + "x86/AS.ShellExtensions.DLL", StubValue(server, "CodeBase", false));
                Assert.Equal("file:///" + newest + "x64/AS.ShellExtensions.DLL", StubValue(server + @"\1.0.0.0", "CodeBase", true));
            }
            Assert.Equal("selector", ClassesRootValue(@"ASVersionSelector.Document\shell\open\command"));
        }

        [Fact]
        public void UninstallPointsTheHandlersAt64ServiceRelease3()
        {
            // The only remaining installation, in the 32-bit view. Both views expect its root
            // folder, with no x86 or x64 subfolder.
            String remaining = RegisterInstallation(kTordarelKey, "6.4.0.2034", false);

            Uninstall("Pro", "9.0.0.2034");

            foreach (String[] handler in kHandlers)
            {
                foreach (bool win64 in new[] { true, false })
                {
                    Assert.Equal("file:///" + remaining + "AS.ShellExtensions.DLL", StubValue(@"CLSID\" + handler[1] + @"\InprocServer32", "CodeBase", win64));
                }
            }
        }

        [Fact]
        public void UninstallRemovesTheHandlersBelow64ServiceRelease3()
        {
            Install("Pro");
            // Here the remaining version is 6.4.0.2024, below the 6.4.0.2034 of the test above.
            // The handlers are expected to be removed rather than redirected, and the version
            // selector's open command points at this installation's ASVersionSelector.exe with the
            // file as "%1".
            String remaining = RegisterInstallation(kTordarelIncKey, "6.4.0.2024", true);

            Uninstall("Pro", "9.0.0.2034");

            AssertHandlersRemoved();
            Assert.Equal("\"" + remaining + "ASVersionSelector.exe\" \"%1\"", ClassesRootValue(@"ASVersionSelector.Document\shell\open\command"));
        }

        [Fact]
        public void UninstallRestores5xAssociations()
        {
            // Only the key's presence is set up, with no values. It leads the uninstall to delete
            // ASVersionSelector.Document and to point .asr at ASProjetRuntime.Document and .pr4,
            // .pr5 and .prx at ASProjet.Document.
            Directory.CreateDirectory(StubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{990B91FF-C377-4AE3-AD8A-1A6C049F31A5}", true, "HKEY_LOCAL_MACHINE"));
            Registry.ClassesRoot.CreateSubKey(@"ASVersionSelector.Document\shell\open\command").SetValue("", "selector");
            // .pr4 starts out on the version selector so its reassignment can be seen; .pr5 and
            // .prx are expected to be set even though they don't exist yet.
            Registry.ClassesRoot.CreateSubKey(".pr4").SetValue("", "ASVersionSelector.Document");

            Uninstall("Pro", "9.0.0.2034");

            Assert.Null(Registry.ClassesRoot.OpenSubKey("ASVersionSelector.Document"));
            Assert.Equal("ASProjetRuntime.Document", ClassesRootValue(".asr"));
            foreach (String extension in new[] { ".pr4", ".pr5", ".prx" })
            {
                Assert.Equal("ASProjet.Document", ClassesRootValue(extension));
            }
        }

        [Fact]
        public void UninstallOfTheLastInstallationRemovesTheAssociations()
        {
            Install("Pro");
            SetupRegistryUtil.SetBothValues(RegistryHive.ClassesRoot, kNativeHandler + @"\InprocServer32", "", "asiconhandler.dll");
            // No other installation is registered, so the uninstall is the last one. Only the
            // shell subkeys of the two document types are created, yet the whole document keys are
            // expected to be gone afterwards.
            foreach (String key in new[] { ".asr", ".pr4", ".pr5", ".prx", @"ASProjet.Document\shell", @"ASVersionSelector.Document\shell" })
            {
                Registry.ClassesRoot.CreateSubKey(key).SetValue("", "x");
            }

            Uninstall("Pro", "9.0.0.2034");

            foreach (String key in new[] { ".asr", ".pr4", ".pr5", ".prx", "ASProjet.Document", "ASVersionSelector.Document" })
            {
                Assert.Null(Registry.ClassesRoot.OpenSubKey(key));
            }
            Assert.False(Directory.Exists(StubKey(kNativeHandler, true)));
            Assert.False(Directory.Exists(StubKey(kNativeHandler, false)));
            AssertHandlersRemoved();
        }
    }
}
