/*
 * Supplies the viewer's values to the SetupScript base class: the shortcut file name, the current
 * release's per-user and machine-wide data folders, the folders of six earlier releases, and a
 * Windows compatibility flag for the viewer executable. Each call rebuilds its paths from the
 * running account's special folders, and the class keeps no state.
 */
using ASWixCustomActions;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.IO;

namespace ASWixCustomActions.Scripts
{
    public class SetupScriptVis : SetupScript
    {
        protected override string GetIconName()
        {
            // Only the shortcut's file name; no folder is included.
            return "Automation Studio Viewer 9.0.lnk";
        }

        /// <summary>
        /// Six entries, newest first, from 8.0 down to 6.2, all under the roaming profile
        /// (ApplicationData). Unlike the other editions there is no letter before the version and
        /// no older release with a different layout.
        /// </summary>
        protected override string[] GetPastRoamingDirs()
        {
            // The list of past paths where past user files can be located
            return new string[] {   Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio Viewer 8.0"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio Viewer 7.1"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio Viewer 7.0"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio Viewer 6.4"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio Viewer 6.3"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio Viewer 6.2")
                                };
        }

        /// <summary>
        /// The same six releases in the same order as the roaming list, under the machine-wide
        /// CommonApplicationData folder.
        /// </summary>
        protected override string[] GetPastProgDataDirs()
        {
            // The list of past paths where past program data files can be located
            return new string[] {   Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio Viewer 8.0"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio Viewer 7.1"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio Viewer 7.0"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio Viewer 6.4"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio Viewer 6.3"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio Viewer 6.2")
                                };
        }

        /// <summary>
        /// The 9.0 folder appears in neither past list, so current and past paths never coincide.
        /// </summary>
        protected override string GetCurrentRoamingDir()
        {
            // The path where current user files are located
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio Viewer 9.0");
        }

        protected override string GetCurrentProgDataDir()
        {
            // The path where current program data files are located
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio Viewer 9.0");
        }

        /// <summary>
        /// Does nothing below OS major version 10. The target is asviewer.exe, appended to
        /// installDir without a separator, so installDir must end in a backslash: C:\App\ gives
        /// C:\App\asviewer.exe.
        /// </summary>
        public override void SetOverrideHighDpiScalingBehaviorRegistry(string installDir)
        {
            //Set DPI awareness on win10
            if (System.Environment.OSVersion.Version.Major >= 10)
            {
                // Only the helper's last argument depends on this test: true on a 64-bit OS, false
                // otherwise.
                if (System.Environment.Is64BitOperatingSystem)
                {
                    // Under AppCompatFlags\Layers, DPIUNAWARE keyed by the viewer's full path
                    // makes Windows run it as DPI-unaware and scale its windows, for every user of
                    // the machine.
                    SetupRegistryUtil.SetValue(RegistryHive.LocalMachine, @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", installDir + "asviewer.exe", "~ DPIUNAWARE", true);
                }
                else
                {
                    SetupRegistryUtil.SetValue(RegistryHive.LocalMachine, @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", installDir + "asviewer.exe", "~ DPIUNAWARE", false);
                }
            }
        }
    }
}
