/*
 * Supplies the educational edition's values to the SetupScript base class: the shortcut file name,
 * the per-user and machine-wide data folders of the current release, the folders of seven earlier
 * releases, and a Windows compatibility flag for the main executable. Paths are rebuilt from the
 * running account's special folders on every call, and the class keeps no state of its own.
 */
using ASWixCustomActions;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows.Forms;

namespace ASWixCustomActions.Scripts
{
    public class SetupScriptEdu : SetupScript
    {
        protected override string GetIconName()
        {
            // Only a file name with the .lnk extension; no folder is part of the value.
            return "Automation Studio 9.0 Educational.lnk";
        }

        /// <summary>
        /// Newest release first, from E8.0 down to E6.1, all under the roaming profile
        /// (ApplicationData) of the account running the installer; the backslash inside the
        /// relative part makes each entry two levels below that folder.
        /// </summary>
        protected override string[] GetPastRoamingDirs()
        {
            // The list of paths where past user files can be located
            return new string[] {   Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio E8.0"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio E7.1"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio E7.0"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio E6.4"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio E6.3"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio E6.2"),                                    
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio E6.1")
                                };
        }

        /// <summary>
        /// The same seven releases in the same order as the roaming list, but under
        /// CommonApplicationData, which every user of the machine shares.
        /// </summary>
        protected override string[] GetPastProgDataDirs()
        {
            // The list of paths where past program data files can be located
            return new string[] {   Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio E8.0"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio E7.1"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio E7.0"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio E6.4"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio E6.3"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio E6.2"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio E6.1")
                                };
        }

        /// <summary>
        /// Uses the E9.0 release name, so it matches none of the entries in the past lists.
        /// </summary>
        protected override string GetCurrentRoamingDir()
        {
            // The path where current user files are located
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio E9.0");
        }

        protected override string GetCurrentProgDataDir()
        {
            // The path where current program data files are located
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio E9.0");
        }

        /// <summary>
        /// Does nothing when the major OS version is below 10. installDir is joined to the file
        /// name by plain concatenation, so it must already end in a backslash: C:\App\ gives
        /// C:\App\asprojet.exe.
        /// </summary>
        public override void SetOverrideHighDpiScalingBehaviorRegistry(string installDir)
        {
            //Set DPI awareness on win10
            if (System.Environment.OSVersion.Version.Major >= 10)
            {
                // Both branches write the same key, value name and data; only the last argument
                // differs, and it is true exactly on a 64-bit OS.
                if (System.Environment.Is64BitOperatingSystem)
                {
                    // In AppCompatFlags\Layers the value name is an executable's full path and the
                    // data lists its compatibility layers; DPIUNAWARE has Windows run the program
                    // as DPI-unaware and scale its windows itself. Because the key is under
                    // HKEY_LOCAL_MACHINE, the setting affects every user.
                    SetupRegistryUtil.SetValue(RegistryHive.LocalMachine, @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", installDir + "asprojet.exe", "~ DPIUNAWARE", true);
                }
                else
                {
                    SetupRegistryUtil.SetValue(RegistryHive.LocalMachine, @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", installDir + "asprojet.exe", "~ DPIUNAWARE", false);
                }
            }
        }
    }
}
