/*
 * Supplies the professional simulation edition's values to the SetupScript base class: its
 * shortcut file name, the per-user and machine-wide data folders for the current release, the
 * folders of eight earlier releases, and a Windows compatibility flag for its executable. All
 * paths are rebuilt from special folders of the account running the installer on each call, and
 * the class holds no fields.
 */
using ASWixCustomActions;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows.Forms;

namespace ASWixCustomActions.Scripts
{
    public class SetupScriptSimPro : SetupScript
    {
        protected override string GetIconName()
        {
            // A bare shortcut file name with the .lnk extension and no folder.
            return "Automation Studio Simulation 9.0 Professional.lnk";
        }

        /// <summary>
        /// Eight entries, newest first: P8.0 down to P6.1, then the oldest release, laid out
        /// differently. That entry nests under a shared parent folder in a subfolder named "6.0
        /// Simulation", one level deeper than the others. Each path is built under the roaming
        /// profile (ApplicationData).
        /// </summary>
        protected override string[] GetPastRoamingDirs()
        {
            // The list of past paths where past user files can be located
            return new string[] {   Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio Simulation P8.0"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio Simulation P7.1"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio Simulation P7.0"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio Simulation P6.4"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio Simulation P6.3"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio Simulation P6.2"),                                    
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio Simulation P6.1"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio\\6.0 Simulation")
                                };
        }

        /// <summary>
        /// Same eight releases, same order and the same odd oldest layout as the roaming list,
        /// under CommonApplicationData, the folder all users share.
        /// </summary>
        protected override string[] GetPastProgDataDirs()
        {
            // The list of past paths where past program data files can be located
            return new string[] {   Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio Simulation P8.0"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio Simulation P7.1"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio Simulation P7.0"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio Simulation P6.4"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio Simulation P6.3"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio Simulation P6.2"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio Simulation P6.1"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio\\6.0 Simulation")
                                };
        }

        /// <summary>
        /// Named with P9.0, a release found in neither past list.
        /// </summary>
        protected override string GetCurrentRoamingDir()
        {
            // The path where current user files are located
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio Simulation P9.0");
        }

        /// <summary>
        /// Machine-wide counterpart of the current roaming folder, built the same way from
        /// CommonApplicationData.
        /// </summary>
        protected override string GetCurrentProgDataDir()
        {
            // The path where current program data files are located
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio Simulation P9.0");
        }

        /// <summary>
        /// Skipped entirely below OS major version 10. The executable here is asrprojet.exe, not
        /// asprojet.exe; installDir is joined to it without a separator, so C:\App\ yields
        /// C:\App\asrprojet.exe and a missing trailing backslash fuses the names.
        /// </summary>
        public override void SetOverrideHighDpiScalingBehaviorRegistry(string installDir)
        {
            //Set DPI awareness on win10
            if (System.Environment.OSVersion.Version.Major >= 10)
            {
                // Key, value name and data are identical in both branches; the last argument is
                // true only when the OS is 64-bit.
                if (System.Environment.Is64BitOperatingSystem)
                {
                    // AppCompatFlags\Layers maps a full executable path to compatibility layers;
                    // DPIUNAWARE has Windows run the program as DPI-unaware and scale it. The
                    // HKEY_LOCAL_MACHINE location makes this apply to every user.
                    SetupRegistryUtil.SetValue(RegistryHive.LocalMachine, @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", installDir + "asrprojet.exe", "~ DPIUNAWARE", true);
                }
                else
                {
                    // The 32-bit case, passing false as the final argument.
                    SetupRegistryUtil.SetValue(RegistryHive.LocalMachine, @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", installDir + "asrprojet.exe", "~ DPIUNAWARE", false);
                }
            }
        }
    }
}
