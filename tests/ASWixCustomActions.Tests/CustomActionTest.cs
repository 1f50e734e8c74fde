using System;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

// The custom actions share the process's environment and the stand-ins' state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ASWixCustomActions.Tests
{
    /// <summary>
    /// Gives each test its own roaming, desktop and stand-in folders, and runs a custom action the
    /// way ExampleHost does: a Session on the stand-in whose CustomActionData is set first.
    /// </summary>
    public abstract class CustomActionTest : IDisposable
    {
        private static readonly String s_runRoot = Path.Combine(Path.GetTempPath(), "aswix-tests-" + Guid.NewGuid().ToString("N"));
        protected readonly String m_root = Path.Combine(s_runRoot, Guid.NewGuid().ToString("N"));
        protected readonly String m_installDir;
        protected readonly String m_programData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies");

        static CustomActionTest()
        {
            // Mono's own registry reads its folder once, at its first use.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(s_runRoot, "registry"));
            // The netsh.exe and certutil.exe stand-ins come first on PATH.
            String folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "stubs", "netsh.exe")))
            {
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            }
            Environment.SetEnvironmentVariable("PATH", Path.Combine(folder, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        protected CustomActionTest()
        {
            // Characters that take more than one byte in the ANSI code page, as on an East Asian system.
            m_installDir = Path.Combine(m_root, "Program Files", "AS 安装") + "/";
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(m_root, "config"));
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(m_root, "Desktop"));
            Environment.SetEnvironmentVariable("WINDOWS_STUB_ROOT", Path.Combine(m_root, "stub"));
        }

        protected String Roaming(String a_path)
        {
            return Path.Combine(m_root, "config", "Tordarel Technologies", a_path);
        }

        protected String ProgramData(String a_path)
        {
            return Path.Combine(m_programData, a_path);
        }

        protected static void Write(String a_path, String a_text = "", bool a_readOnly = false)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(a_path));
            File.WriteAllText(a_path, a_text);
            if (a_readOnly)
            {
                File.SetAttributes(a_path, System.IO.FileAttributes.ReadOnly);
            }
        }

        /// <summary>
        /// Reads a string value back from the registry stand-in's files: null when the key or the
        /// value is missing.
        /// </summary>
        protected String StubValue(String a_key, String a_name, bool a_win64)
        {
            String file = Path.Combine(StubKey(a_key, a_win64), ".values");
            foreach (String line in File.Exists(file) ? File.ReadAllLines(file) : new String[0])
            {
                if (line.StartsWith(a_name + "="))
                {
                    return line.Substring(a_name.Length + 1);
                }
            }
            return null;
        }

        protected String StubKey(String a_key, bool a_win64, String a_hive = "HKEY_CLASSES_ROOT")
        {
            return Path.Combine(m_root, "stub", "registry", a_hive, a_win64 ? "" : "WOW6432Node", a_key.Replace('\\', '/'));
        }

        /// <summary>
        /// Passes every key that the action reads, as the installer's property-setting action does.
        /// </summary>
        protected void Install(String a_build, String a_foundASEnterpriseStandards = "", String a_launchFileUpdateTool = "")
        {
            String data = String.Format("INSTALL_PRODTYPE={0};INSTALLDIR={1};FOUND_ASENTERPRISESTANDARDS={2};INSTALL_OPC=1;INSTALL_LAUNCHFILEUPDATETOOL={3}", a_build, m_installDir, a_foundASEnterpriseStandards, a_launchFileUpdateTool);
            Assert.Equal(ActionResult.Success, CustomActions.BeforeInstallFinalize(NewSession(data)));
        }

        protected void Uninstall(String a_build, String a_versionAS = "")
        {
            String data = String.Format("INSTALL_PRODTYPE={0};INSTALLDIR={1};INSTALL_VERSIONAS={2}", a_build, m_installDir, a_versionAS);
            Assert.Equal(ActionResult.Success, CustomActions.BeforeUninstallFinalize(NewSession(data)));
        }

        private static Session NewSession(String a_customActionData)
        {
            Session session = Session.FromHandle(new IntPtr(1), false);
            session["CustomActionData"] = a_customActionData;
            return session;
        }

        public virtual void Dispose()
        {
            // netsh and certutil, started without waiting, may still be writing the stand-ins' state.
            foreach (String folder in new[] { m_root, m_programData })
            {
                for (int attempt = 0; Directory.Exists(folder); attempt++)
                {
                    try
                    {
                        Directory.Delete(folder, true);
                    }
                    catch (IOException) when (attempt < 50)
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                }
            }
        }
    }
}
