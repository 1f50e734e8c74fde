/*
 * Supplies the professional edition's values to the SetupScript base class: the shortcut file
 * name, the current release's per-user and machine-wide data folders, the folders of eight earlier
 * releases, and a Windows compatibility flag for the main executable. Every path is rebuilt from
 * the running account's special folders on each call, so nothing is cached between calls.
 */
using ASWixCustomActions;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows.Forms;

namespace ASWixCustomActions.Scripts
{
    public class SetupScriptPro : SetupScript
    {
        protected override string GetIconName()
        {
            // Returns a bare shortcut file name; the folder holding it is not part of this value.
            return "Automation Studio 9.0 Professional.lnk";
        }

        /// <summary>
        /// Eight entries, newest first: P8.0 down to P6.1, then the oldest release, whose layout
        /// differs. Its version is a subfolder of its own, so that path sits three levels below
        /// ApplicationData instead of two. A new past release belongs at the top to keep the
        /// newest-first order.
        /// </summary>
        protected override string[] GetPastRoamingDirs()
        {
            // The list of past paths where past user files can be located
            return new string[] {   Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio P8.0"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio P7.1"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio P7.0"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio P6.4"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio P6.3"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio P6.2"),                                    
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio P6.1"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio\\6.0")
                                };
        }

        /// <summary>
        /// Same eight releases in the same order as the roaming list, including the differently
        /// nested oldest one, but under the machine-wide CommonApplicationData folder.
        /// </summary>
        protected override string[] GetPastProgDataDirs()
        {
            // The list of past paths where past program data files can be located
            return new string[] {   Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio P8.0"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio P7.1"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio P7.0"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio P6.4"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio P6.3"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio P6.2"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio P6.1"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio\\6.0")
                                };
        }

        /// <summary>
        /// The P9.0 folder appears in neither past list, so the current and earlier folders never
        /// coincide.
        /// </summary>
        protected override string GetCurrentRoamingDir()
        {
            // The path where current user files are located
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tordarel Technologies\\Automation Studio P9.0");
        }

        protected override string GetCurrentProgDataDir()
        {
            // The path where current program data files are located
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordarel Technologies\\Automation Studio P9.0");
        }

        /// <summary>
        /// Writes nothing when the OS major version is below 10. installDir is concatenated
        /// directly with the executable name, so it needs a trailing backslash: C:\App\ yields
        /// C:\App\asprojet.exe.
        /// </summary>
        public override void SetOverrideHighDpiScalingBehaviorRegistry(string installDir)
        {
            //Set DPI awareness on win10
            if (System.Environment.OSVersion.Version.Major >= 10)
            {
                // The branch decides only the helper's final argument, true on a 64-bit OS and
                // false otherwise; key, value name and data are identical in both.
                if (System.Environment.Is64BitOperatingSystem)
                {
                    // The value name under AppCompatFlags\Layers is the program's full path and
                    // its data names compatibility layers; DPIUNAWARE makes Windows treat the
                    // program as DPI-unaware and scale its windows. HKEY_LOCAL_MACHINE makes the
                    // setting apply to every user of the machine.
                    SetupRegistryUtil.SetValue(RegistryHive.LocalMachine, @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", installDir + "asprojet.exe", "~ DPIUNAWARE", true);
                }
                else
                {
                    // Reached on a 32-bit OS, where the final argument is false.
                    SetupRegistryUtil.SetValue(RegistryHive.LocalMachine, @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", installDir + "asprojet.exe", "~ DPIUNAWARE", false);
                }
            }
        }
    }
}
