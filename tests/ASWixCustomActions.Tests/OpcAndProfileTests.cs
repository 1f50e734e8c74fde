using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace ASWixCustomActions.Tests
{
    /// <summary>
    /// The OPC UA server's URL reservation and certificate, and the version selector key removed
    /// from every user profile.
    /// </summary>
    public class OpcAndProfileTests : CustomActionTest
    {
        /// <summary>
        /// The trailing space makes StartsWith match this exact URL, so a longer URL such as
        /// ".../AutomationStudioOPCServer2" would fail.
        /// </summary>
        private const String kReservation = "url=http://+:51311/UA/AutomationStudioOPCServer ";

        private String UrlAclFile
        {
            get { return Path.Combine(m_root, "stub", "urlacl"); }
        }

        private String StoredCertificate
        {
            get { return Path.Combine(m_root, "stub", "certstores", "UA Applications", "AutomationStudio_OPCServerUA.der"); }
        }

        /// <summary>
        /// netsh and certutil are started without waiting, so their results are awaited for a
        /// bounded time.
        /// </summary>
        private static bool WaitFor(Func<bool> a_condition)
        {
            // 100 tries of 100 ms gives about ten seconds. The check after the loop counts a
            // condition that turns true during the last sleep.
            for (int attempt = 0; attempt < 100 && !a_condition(); attempt++)
            {
                Thread.Sleep(100);
            }
            return a_condition();
        }

        /// <summary>
        /// Both Pro and Sim builds are expected to register, with and without
        /// INSTALL_LAUNCHFILEUPDATETOOL set.
        /// </summary>
        [Theory]
        [InlineData("Pro", "")]
        [InlineData("Sim", "yes")]
        public void InstallRegistersTheOpcServer(String a_build, String a_launchFileUpdateTool)
        {
            Write(m_installDir + "OpcUa/certs/AutomationStudio_OPCServerUA.der", "certificate");

            Install(a_build, "", a_launchFileUpdateTool);

            Assert.True(WaitFor(() => File.Exists(UrlAclFile) && File.ReadAllText(UrlAclFile).StartsWith(kReservation)));
            Assert.True(WaitFor(() => File.Exists(StoredCertificate) && File.ReadAllText(StoredCertificate) == "certificate"));
        }

        [Fact]
        public void ViewerInstallRegistersNoOpcServer()
        {
            Write(m_installDir + "OpcUa/certs/AutomationStudio_OPCServerUA.der", "certificate");

            Install("Vis");

            // There is no condition to poll for an absence, so the test waits one fixed second for
            // any process that was started before checking that nothing was written.
            Thread.Sleep(1000);
            Assert.False(File.Exists(UrlAclFile));
            Assert.False(File.Exists(StoredCertificate));
        }

        [Fact]
        public void InstallRemovesTheVersionSelectorFromEveryProfile()
        {
            // SIDs made from fresh GUIDs can't collide with profiles that other tests left in
            // Mono's registry, whose folder is set once per run.
            String[] sids = { "S-1-5-21-" + Guid.NewGuid().ToString("N"), "S-1-5-21-" + Guid.NewGuid().ToString("N"), "S-1-5-21-" + Guid.NewGuid().ToString("N") };
            foreach (String sid in sids)
            {
                Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid).SetValue("ProfileImagePath", "/home/" + sid);
            }
            // The last profile's hive is absent.
            for (int profile = 0; profile < 2; profile++)
            {
                // The Recent subkey means the selector key can only be removed together with its
                // subkeys.
                Registry.Users.CreateSubKey(sids[profile] + @"\SOFTWARE\Tordarel Technologies\Automation Studio Version Selector\Recent").SetValue("Last", "9.0");
                Registry.Users.CreateSubKey(sids[profile] + @"\SOFTWARE\Tordarel Technologies\Automation Studio P9.0").SetValue("Language", "en");
            }

            Install("Pro");

            for (int profile = 0; profile < 2; profile++)
            {
                Assert.Null(Registry.Users.OpenSubKey(sids[profile] + @"\SOFTWARE\Tordarel Technologies\Automation Studio Version Selector"));
                // The sibling edition key must survive, so only the selector key is deleted.
                Assert.NotNull(Registry.Users.OpenSubKey(sids[profile] + @"\SOFTWARE\Tordarel Technologies\Automation Studio P9.0"));
            }
        }
    }
}
