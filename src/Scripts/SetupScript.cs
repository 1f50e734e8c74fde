/*
 * Performs install and uninstall work on Windows: it carries user data forward from the first
 * earlier data folder that exists, removes duplicate library files, registers COM shell-extension
 * handlers and file associations or points them at the newest remaining installation, runs helper
 * executables, and removes shortcuts and empty folders. Subclasses supply every version-specific
 * location through the abstract getters, and the copy, cleanup and template-update methods read
 * these values each time they run. Installed versions are found by reading version and path pairs
 * from two vendor keys under HKEY_LOCAL_MACHINE in both registry views. Each version string is
 * rewritten before the highest one is picked. Every public step swallows its own exceptions, so
 * callers get no error back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Management;

namespace ASWixCustomActions.Scripts
{
    /// <summary>
    /// Base class for per-version setup scripts. A subclass names the earlier and current roaming
    /// and program-data folders, the shortcut file name and the DPI registry step, and the shared
    /// methods here do the work with those values.
    /// </summary>
    public abstract class SetupScript
    {
        /// <summary>
        /// Windows Installer state 5, INSTALLSTATE_DEFAULT, which means the product is installed;
        /// IsInstalledAS5OrOlder compares MsiQueryProductState's result with it.
        /// </summary>
        const int kInstallState_Default = 5;

        // FileUpdateTool
        const String kASFileUpdateToolExe = "ASFileUpdateTool.exe";
        /// <summary>
        /// Appended after the quoted templates folder, so the tool's command line reads
        /// "&lt;templates dir&gt;" /b /a.
        /// </summary>
        const String kASFileUpdateToolExeArgs = "/b /a";

        // Repertoire templates
        const String kASTemplatesDir = "Templates";

        // Repertoire Libraries
        const String kASInternalLibrariesDir = "Internal Libraries";
        /// <summary>
        /// NettoyerRepetoireLibraries deletes from this folder every file whose relative path also
        /// exists under kASInternalLibrariesDir.
        /// </summary>
        const String kASLibrariesDir = "Libraries";

        //Porduct Code
        const String kAS5xVersionProductCode = "{990B91FF-C377-4AE3-AD8A-1A6C049F31A5}";

        // ************
        // BD roaming *
        // ************
        protected abstract String[] GetPastRoamingDirs();
        /// <summary>
        /// Default Start menu folder returned by GetStartMenuName; DeleteFolderIcon looks for the
        /// shortcut under Programs in this folder.
        /// </summary>
        const String kStartMenuName = "Automation Studio 7.1";
        // ************
        // BD roaming *
        // ************
        
        // ********
        // BD PD  *
        // ********
        protected abstract String[] GetPastProgDataDirs();
        // ********
        // BD PD  *
        // ********

        // ***************
        // BD Roaming AS *
        // ***************
        protected abstract String GetCurrentRoamingDir();
        /// <summary>
        /// CopierProgramData first deletes these databases from the current program-data folder
        /// when the earlier folder holds them or their .accdb counterparts, so that the older
        /// copies can take their place during the file copy.
        /// </summary>
        private List<String> m_bdExceptions = new List<string> { "ASEnterpriseStandards.db", "UserTranslations.db", "GDA_AS.db", "GDA_USER.db" };
        /// <summary>
        /// Ends with an opening parenthesis, so as a substring test it matches only backup copies
        /// named with a suffix in parentheses, not the main standards file.
        /// </summary>
        const String kASEnterpriseStandardsFileNameBackup = "ASEnterpriseStandards(";
        /// <summary>
        /// A read-only source file is still copied when its path contains this name; every other
        /// read-only source file is skipped.
        /// </summary>
        const String kASEnterpriseStandardsFileAccess = "ASEnterpriseStandards.accdb";
        /// <summary>
        /// Files matching this name or the .db name below are never carried forward from the
        /// earlier program-data folder.
        /// </summary>
        const String kASSpoolPositionFileName ="ASSpoolPosition.mdb";
        const String kASSpoolPositionFileNameDb = "ASSpoolPosition.db";
        const String kASManifoldElementsCat = "ASManifoldElements.ctgx";
        /// <summary>
        /// Matched as a substring of the full source path, so every file under this folder is
        /// skipped during the copy; the STL folder below is treated the same way.
        /// </summary>
        const String kASManifoldElements3DFiles = "Catalogues\\ASManifoldElements\\3DFiles";
        const String kASManifoldElementsSTLFiles = "Catalogues\\ASManifoldElements\\STLFiles";
        // ***************
        // BD Roaming AS *
        // ***************

        // *******
        // BD PD *
        // *******
        protected abstract String GetCurrentProgDataDir();
        // *******
        // BD PD *
        // *******
        
        // ***********
        // Registry  *
        // ***********
        const String kHKLMTordarelKey = "SOFTWARE\\Tordarel Technologies";
        /// <summary>
        /// GetLatestInstallationPath reads installations under this key and under kHKLMTordarelKey,
        /// each in both registry views, which gives four lookups.
        /// </summary>
        const String kHKLMTordarelIncKey = "SOFTWARE\\Tordarel Technologies Inc.";
        /// <summary>
        /// NettoyerRegistreVersionSelector deletes this key per user under HKEY_USERS.
        /// </summary>
        const String kHKCUVersionSelectorKey = "Automation Studio Version Selector";
        // ***********
        // Registry  *
        // ***********
        [DllImport("msi.dll")]
        public static extern int MsiQueryProductState(String szProduct);

        /// <summary>
        /// Data is carried over only when the argument is null or empty, while library cleanup runs
        /// in every case. CopierRoaming catches its own exceptions, so CopierProgramData still runs
        /// after a roaming failure.
        /// </summary>
        public void CopierDossiersVersionPrecedente(String a_foundASEnterprise)
        {
            try
            {
                if(string.IsNullOrEmpty(a_foundASEnterprise))
                {
                    CopierRoaming();
                    CopierProgramData();
                }

                // Runs after the copies, so library files just brought over from the earlier
                // folder are also checked against Internal Libraries.
                NettoyerRepetoireLibraries();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lists user profiles through WMI instead of using only the current user's hive, so the
        /// subkey is removed under HKEY_USERS\&lt;SID&gt; for every profile found. The outer catch
        /// covers a failed WMI query, and the inner one lets the loop continue past any profile
        /// whose deletion throws.
        /// </summary>
        public virtual void NettoyerRegistreVersionSelector()
        {
            try
            {
                SelectQuery query = new SelectQuery("Win32_UserProfile");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                foreach (ManagementObject userProfile in searcher.Get())
                {
                    try
                    {
                        SetupRegistryUtil.DeleteSubKeyTree(RegistryHive.Users, userProfile["SID"].ToString() + "\\SOFTWARE\\Tordarel Technologies", kHKCUVersionSelectorKey, false);
                        // Repeats the same delete with the boolean set to true, the flag
                        // GetListVersionPaths calls a_win64, so the key is removed from both
                        // registry views.
                        SetupRegistryUtil.DeleteSubKeyTree(RegistryHive.Users, userProfile["SID"].ToString() + "\\SOFTWARE\\Tordarel Technologies", kHKCUVersionSelectorKey, true);
                    }
                    catch
                    {
                        
                    }
                }
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Creates a machine-level RSA key container named DATA_LV_KEY_V1 that any account may
        /// read. Because the container is named, the RSACryptoServiceProvider constructor keeps the
        /// key in the machine key store instead of discarding it. Constructing the object is
        /// therefore the whole effect, and the instance itself is not kept.
        /// </summary>
        public virtual void InitRSAKey()
        {
            try
            {
                CspParameters parameters = new CspParameters();
                parameters.KeyContainerName = "DATA_LV_KEY_V1";
                parameters.Flags = CspProviderFlags.UseMachineKeyStore;

                // The World SID covers every user, so programs running later under ordinary
                // accounts can open the container that this setup code creates.
                SecurityIdentifier worldSID = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                CryptoKeyAccessRule rule = new CryptoKeyAccessRule(worldSID, CryptoKeyRights.GenericRead, AccessControlType.Allow);
                parameters.CryptoKeySecurity = new CryptoKeySecurity();
                parameters.CryptoKeySecurity.SetAccessRule(rule);

                new RSACryptoServiceProvider(parameters);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Example: &lt;PD&gt;\Internal Libraries\sub\a.lib maps to &lt;PD&gt;\Libraries\sub\a.lib,
        /// and that copy is deleted. If Internal Libraries does not exist, GetFiles throws and the
        /// outer catch ends the method with nothing removed.
        /// </summary>
        protected virtual void NettoyerRepetoireLibraries()
        {
            try
            {
                String dossierPD = GetCurrentProgDataDir();
                String internalLibraryDir = Path.Combine(dossierPD, SetupScript.kASInternalLibrariesDir);
                String LibraryDir = Path.Combine(dossierPD, SetupScript.kASLibrariesDir);

                // files
                String[] fileList = Directory.GetFiles(internalLibraryDir, "*.*", SearchOption.AllDirectories);
                String newPath = String.Empty;
                foreach (String currentFile in fileList)
                {
                    try
                    {
                        // GetFiles returns paths that begin with internalLibraryDir exactly as it
                        // was passed, so the replacement swaps that prefix for the Libraries
                        // folder.
                        newPath = currentFile.Replace(internalLibraryDir, LibraryDir);

                        if (File.Exists(newPath))
                        {
                            // Clearing the attributes first lets File.Delete remove a read-only
                            // file, which it would otherwise refuse; the inner catch keeps one
                            // locked file from stopping the rest.
                            File.SetAttributes(newPath, FileAttributes.Normal);
                            File.Delete(newPath);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the first earlier program-data folder that exists into the current one, in two
        /// passes. The first pass removes current databases that the earlier folder will replace.
        /// The second copies every file not excluded by the rules below, keeping relative paths.
        /// Nothing happens when no earlier folder exists.
        /// </summary>
        protected virtual void CopierProgramData()
        {
            try
            {
                // GetFirstExistingDir returns an empty string when none of the earlier folders
                // exist, which is the value tested next.
                String PastInstallPD = GetFirstExistingDir(GetPastProgDataDirs());
                if (PastInstallPD != "")
                {
                    String CurrentPD = this.GetCurrentProgDataDir();
                    if (!Directory.Exists(CurrentPD))
                    {
                        Directory.CreateDirectory(CurrentPD);
                    }

                    foreach (String bdException in m_bdExceptions)
                    {
                        //source
                        string pastFile = System.IO.Path.Combine(PastInstallPD, bdException);
                        // Example: if the earlier folder holds only UserTranslations.accdb, the
                        // current UserTranslations.db is still deleted, and the copy pass then
                        // brings the .accdb across in its place.
                        if (System.IO.File.Exists(pastFile) || System.IO.File.Exists(pastFile.Replace(".db", ".accdb")))
                        {
                            //dest
                            string currentFile = System.IO.Path.Combine(CurrentPD, bdException);
                            if (System.IO.File.Exists(currentFile))
                            {
                                System.IO.File.Delete(currentFile);
                            }
                        }
                    }

                    //
                    //Fist, copy non BD exception
                    //
                    String[] fileList = Directory.GetFiles(PastInstallPD, "*.*", SearchOption.AllDirectories);
                    // Each file has its own try, so an error on one file skips only that file.
                    foreach (String currentFile in fileList)
                    {
                        try
                        {
                            // The chain below applies one rule per file, in order, using
                            // case-insensitive substring matches on the full source path; the
                            // first branch that matches decides.
                            bool exception = false;

                            FileInfo fileInfo = new FileInfo(currentFile);
                            // A read-only source file is skipped unless its path contains the
                            // standards .accdb name. Such a file is copied, and the remaining
                            // rules are not checked for it.
                            if(fileInfo.IsReadOnly)
                            {
                                if (currentFile.IndexOf(kASEnterpriseStandardsFileAccess, StringComparison.OrdinalIgnoreCase) < 0)
                                {
                                    exception = true;
                                }
                            }
                            else if( currentFile.IndexOf("\\Demos\\", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                // A \Demos\ segment anywhere in the full path excludes the file,
                                // including one inside PastInstallPD itself.
                                exception = true;
                            }
                            else if(currentFile.IndexOf(kASSpoolPositionFileName, StringComparison.OrdinalIgnoreCase) >= 0
                                || currentFile.IndexOf(kASSpoolPositionFileNameDb, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                exception = true;
                            }
                            else if(currentFile.IndexOf(kASEnterpriseStandardsFileNameBackup, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                // Excludes enterprise-standards backups, whose names contain the
                                // standards name followed by an opening parenthesis.
                                exception = true;
                            }
                            else if(currentFile.IndexOf(kASManifoldElementsCat, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                // The manifold catalogue file and everything under its 3D and STL
                                // folders stay in the earlier folder.
                                exception = true;
                            }
                            else if(currentFile.IndexOf(kASManifoldElements3DFiles, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                exception = true;
                            }
                            else if (currentFile.IndexOf(kASManifoldElementsSTLFiles, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                exception = true;
                            }

                            //
                            //Perform non exception copies
                            //
                            if (!exception)
                            {
                                // Maps the file onto the current folder by swapping the leading
                                // PastInstallPD, which GetFiles returns unchanged, for CurrentPD.
                                String newPath = currentFile.Replace(PastInstallPD, CurrentPD);
                                // A read-only destination is left as it is, because File.Copy with
                                // overwrite fails on it. If the destination's attributes can't be
                                // read, isLocked stays false and the copy is attempted.
                                bool isLocked = false;
                                try
                                {
                                    if (File.Exists(newPath))
                                    {
                                        FileInfo destFileInfo = new FileInfo(newPath);
                                        isLocked = destFileInfo.IsReadOnly;
                                    }
                                }
                                catch
                                {
                                    
                                }

                                if (!isLocked)
                                {
                                    //Create directory tree if not exist
                                    if (!Directory.Exists(Path.GetDirectoryName(newPath)))
                                    {
                                        // Creates the whole missing subfolder chain in one call,
                                        // since CreateDirectory builds every missing parent.
                                        Directory.CreateDirectory(Path.GetDirectoryName(newPath));
                                    }

                                    // Overwrites any writable existing destination, so files the
                                    // earlier version also had replace the ones installed by the
                                    // current setup.
                                    File.Copy(currentFile, newPath, true);
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the first earlier roaming folder that exists into the current one, keeping
        /// relative paths and overwriting existing files. It skips any file whose path contains one
        /// of the two settings-database names. Unlike CopierProgramData, it has no per-file try, so
        /// the first file or directory that fails ends the remaining copies through the outer
        /// catch.
        /// </summary>
        protected virtual void CopierRoaming()
        {
            try
            {
                String[] exceptions = new String[2]{ "ASSettings.mdb", "ASSettings.db" };
                String PastinstallRoaming = GetFirstExistingDir(GetPastRoamingDirs());
                // Read before the existence check, so a subclass getter that throws ends the
                // method even when there is nothing to copy.
                String CurrentRoaming = GetCurrentRoamingDir();
                
                if (PastinstallRoaming != "")
                {
                    if (!Directory.Exists(CurrentRoaming))
                    {
                        Directory.CreateDirectory(CurrentRoaming);
                    }

                    String[] fileList = Directory.GetFiles(PastinstallRoaming, "*.*", SearchOption.AllDirectories);

                    foreach (String currentFile in fileList)
                    {
                        bool exception = false;
                        foreach (String currentException in exceptions)
                        {
                            // Case-insensitive substring test on the full path, so a folder whose
                            // name contains a settings name also excludes everything beneath it.
                            if( currentFile.IndexOf(currentException, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                exception = true;
                            }
                        }

                        if(!exception)
                        {
                            String newPath = currentFile.Replace(PastinstallRoaming, CurrentRoaming);
                            //Create directory tree if not exist
                            if (!Directory.Exists(Path.GetDirectoryName(newPath)))
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(newPath));
                            }

                            File.Copy(currentFile, newPath, true);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes the installation folder only when it holds no subfolders and no files of any
        /// kind; a folder that doesn't exist or isn't empty is left alone. Directory.Delete is
        /// called non-recursively, so a file that appears between the check and the delete makes it
        /// throw, and the catch swallows the exception.
        /// </summary>
        public virtual void SupprimerRepInstallationSiVide(String a_installPath)
        {
            try
            {
                if (Directory.Exists(a_installPath))
                {
                    List<String> subDirsList = new List<String>(Directory.GetDirectories(a_installPath));
                    List<String> subFilesList = new List<String>(Directory.GetFiles(a_installPath, "*.*"));

                    if (subDirsList.Count <= 0 && subFilesList.Count <= 0)
                    {
                        Directory.Delete(a_installPath);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the first entry, in array order, that exists as a directory, or an empty string
        /// when none do; callers test for the empty string, not null. The order of the subclass's
        /// array therefore sets the priority among earlier versions.
        /// </summary>
        private String GetFirstExistingDir(String[] a_dirList)
        {
            String currentLookingDir = "";

            foreach (String dirName in a_dirList)
            {
                if (Directory.Exists(dirName))
                {
                    currentLookingDir = dirName;
                    break;
                }
            }

            return currentLookingDir;
        }

        /// <summary>
        /// Runs the file update tool from the installation folder against the current templates
        /// folder. Example command: "&lt;installDir&gt;\ASFileUpdateTool.exe"
        /// "&lt;PD&gt;\Templates" /b /a. Its exit code is not read, and if the executable is
        /// absent, Start throws and the exception is swallowed.
        /// </summary>
        public void RunUpdateFileToolExe(String a_installDir)
        {
            try
            {
                // Executable FileUpdateTool
                String fileUpdateToolExe = Path.Combine(a_installDir, SetupScript.kASFileUpdateToolExe);
				fileUpdateToolExe = String.Format("\"{0}\"",fileUpdateToolExe);

                // Repertoire templates
                String templateDir = Path.Combine(this.GetCurrentProgDataDir(), SetupScript.kASTemplatesDir);

                // Cmd line
                String cmdLineArgs = String.Format("\"{0}\" {1}", templateDir, SetupScript.kASFileUpdateToolExeArgs);

                // Execution de l'outil
                Process proc = new Process();
                proc.StartInfo.FileName = fileUpdateToolExe;
                proc.StartInfo.Arguments = cmdLineArgs;
                proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                proc.StartInfo.CreateNoWindow = false;
                proc.Start();
                // Blocks the install step until the tool has finished with the templates.
                proc.WaitForExit();
                proc.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts two system tools and does not wait for either. netsh reserves the OPC UA HTTP
        /// address on port 51311 for the built-in Users group, so non-elevated processes can listen
        /// there. certutil adds the server certificate to the UA Applications store. Neither exit
        /// code is checked, so a failure in either tool is not reported here.
        /// </summary>
        public void EnregistrementCertificatOPC(String a_installOPC, String a_installPath)
        {
            try
            {
                ProcessStartInfo nsInfo = new ProcessStartInfo();
                nsInfo.FileName = "netsh.exe";
                nsInfo.Arguments = "http add urlacl url=http://+:51311/UA/AutomationStudioOPCServer user=BUILTIN\\Users";
                nsInfo.WindowStyle = ProcessWindowStyle.Hidden;
                nsInfo.CreateNoWindow = true;
            
                System.Diagnostics.Process.Start(nsInfo);

                ProcessStartInfo certInfo = new ProcessStartInfo();
                certInfo.FileName = "certutil.exe";
                // a_installPath is joined with no separator, so it must already end in a backslash
                // for the certificate path under OpcUa\certs to be correct.
                certInfo.Arguments = "-addstore \"UA Applications\" \"" + a_installPath + "OpcUa\\certs\\AutomationStudio_OPCServerUA.der\"";
                certInfo.WindowStyle = ProcessWindowStyle.Hidden;
                certInfo.CreateNoWindow = true;
            
                // Both processes can run at the same time, since neither Start call is followed by
                // a wait.
                System.Diagnostics.Process.Start(certInfo); 
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each deletion has its own try, so a failure on the desktop shortcut still lets the Start
        /// menu shortcut be attempted; File.Delete does not throw for a file that is already gone.
        /// </summary>
        public void DeleteFolderIcon()
        {
            try
            {
                System.IO.File.Delete(System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory), GetIconName()));
            }
            catch { }
            try
            {
                // The path is <Start menu>\Programs\<GetStartMenuName()>\<GetIconName()>, using
                // the current user's Start menu, not the all-users one.
                System.IO.File.Delete(System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.StartMenu), System.IO.Path.Combine("Programs", System.IO.Path.Combine(GetStartMenuName(), GetIconName()))));
            }
            catch { }
        }
		
		/// <summary>
		/// Overridable, so a subclass can point DeleteFolderIcon at a different Start menu folder.
		/// </summary>
		protected virtual String GetStartMenuName()
        {
            return kStartMenuName;
        }
        /// <summary>
        /// File name of the shortcut that DeleteFolderIcon removes from the desktop and the Start
        /// menu.
        /// </summary>
        protected abstract String GetIconName();
        public abstract void SetOverrideHighDpiScalingBehaviorRegistry(String a_installDir);

        /// <summary>
        /// Register ShellExtension using .NET methods.
        /// </summary>
        private void RegisterShellExtensions(String a_path, String a_nameHandler, String a_guid)
        {
            String x86Path = a_path + "x86/";
            String x64Path = a_path + "x64/";

            //AS.ShellExtensions.xxxIconHandler
            SetupRegistryUtil.SetBothValues(RegistryHive.ClassesRoot, "AS.ShellExtensions." + a_nameHandler, "", "AS.ShellExtensions." + a_nameHandler);
            // The ProgID key points at the handler's CLSID, and the CLSID key below points back at
            // the ProgID, so each resolves to the other.
            SetupRegistryUtil.SetBothValues(RegistryHive.ClassesRoot, "AS.ShellExtensions." + a_nameHandler + "\\CLSID", "", a_guid);

            //CLSID\{XXXX-XXXX-XXXX-XXXX}
            SetupRegistryUtil.SetBothValues(RegistryHive.ClassesRoot, "CLSID\\" + a_guid, "", "AS.ShellExtensions." + a_nameHandler);
            SetupRegistryUtil.SetBothValues(RegistryHive.ClassesRoot, "CLSID\\" + a_guid + "\\Implemented Categories", "", "");
            SetupRegistryUtil.SetBothValues(RegistryHive.ClassesRoot, "CLSID\\" + a_guid + "\\Implemented Categories\\{62C8FE65-4EBB-45e7-B440-6E39B2CDBF29}", "", "");
            // Using mscoree.dll as the in-process server makes the .NET runtime load the managed
            // class named by Class and Assembly from the CodeBase file, instead of loading a
            // native DLL.
            SetupRegistryUtil.SetBothValues(RegistryHive.ClassesRoot, "CLSID\\" + a_guid + "\\InprocServer32", "", "mscoree.dll");
            SetupRegistryUtil.SetBothValues(RegistryHive.ClassesRoot, "CLSID\\" + a_guid + "\\InprocServer32", "ThreadingModel", "Both");
            SetupRegistryUtil.SetBothValues(RegistryHive.ClassesRoot, "CLSID\\" + a_guid + "\\InprocServer32", "Class", "AS.ShellExtensions." + a_nameHandler);
            SetupRegistryUtil.SetBothValues(RegistryHive.ClassesRoot, "CLSID\\" + a_guid + "\\InprocServer32", "Assembly", "AS.ShellExtensions, Version = 1.0.0.0, Culture = neutral, PublicKeyToken = 9ec4f5db347dbef0");
            SetupRegistryUtil.SetBothValues(RegistryHive.ClassesRoot, "CLSID\\" + a_guid + "\\InprocServer32", "RuntimeVersion", "v4.0.30319");

            // The view selected by false always gets the x86 build. Only on a 64-bit OS is the
            // view selected by true also written, with the x64 build.
            SetupRegistryUtil.SetValue(RegistryHive.ClassesRoot, "CLSID\\" + a_guid + "\\InprocServer32", "CodeBase", "file:///" + x86Path + "AS.ShellExtensions.DLL", false);
            if (Environment.Is64BitOperatingSystem)
            {
                SetupRegistryUtil.SetValue(RegistryHive.ClassesRoot, "CLSID\\" + a_guid + "\\InprocServer32", "CodeBase", "file:///" + x64Path + "AS.ShellExtensions.DLL",true);
            }

            SetupRegistryUtil.SetBothValues(RegistryHive.ClassesRoot, "CLSID\\" + a_guid + "\\InprocServer32\\1.0.0.0", "Class", "AS.ShellExtensions." + a_nameHandler);
            SetupRegistryUtil.SetBothValues(RegistryHive.ClassesRoot, "CLSID\\" + a_guid + "\\InprocServer32\\1.0.0.0", "Assembly", "AS.ShellExtensions, Version = 1.0.0.0, Culture = neutral, PublicKeyToken = 9ec4f5db347dbef0");
            SetupRegistryUtil.SetBothValues(RegistryHive.ClassesRoot, "CLSID\\" + a_guid + "\\InprocServer32\\1.0.0.0", "RuntimeVersion", "v4.0.30319");

            SetupRegistryUtil.SetValue(RegistryHive.ClassesRoot, "CLSID\\" + a_guid + "\\InprocServer32\\1.0.0.0", "CodeBase", "file:///" + x86Path + "AS.ShellExtensions.DLL", false);
            if (Environment.Is64BitOperatingSystem)
            {
                SetupRegistryUtil.SetValue(RegistryHive.ClassesRoot, "CLSID\\" + a_guid + "\\InprocServer32\\1.0.0.0", "CodeBase", "file:///" + x64Path + "AS.ShellExtensions.DLL",true);
            }

            SetupRegistryUtil.SetBothValues(RegistryHive.ClassesRoot, "CLSID\\" + a_guid + "\\ProgId", "", "AS.ShellExtensions." + a_nameHandler); 
        }

        /// <summary>
        /// Deletes child keys before their parents. It removes the ProgID's CLSID child, then the
        /// ProgID key, then the category and version subkeys, and finally the CLSID key itself,
        /// undoing what RegisterShellExtensions writes.
        /// </summary>
        private void UnregisterShellExtensions(String a_nameHandler, String a_guid)
        {
            SetupRegistryUtil.DeleteBothSubkeys(RegistryHive.ClassesRoot, String.Format(@"AS.ShellExtensions.{0}\CLSID", a_nameHandler));
            SetupRegistryUtil.DeleteBothSubkeys(RegistryHive.ClassesRoot, String.Format(@"AS.ShellExtensions.{0}", a_nameHandler));
            SetupRegistryUtil.DeleteBothSubkeys(RegistryHive.ClassesRoot, String.Format(@"CLSID\{0}\Implemented Categories\{{62C8FE65-4EBB-45e7-B440-6E39B2CDBF29}}", a_guid));
            SetupRegistryUtil.DeleteBothSubkeys(RegistryHive.ClassesRoot, String.Format(@"CLSID\{0}\Implemented Categories", a_guid));
            SetupRegistryUtil.DeleteBothSubkeys(RegistryHive.ClassesRoot, String.Format(@"CLSID\{0}\InprocServer32\1.0.0.0", a_guid));
            SetupRegistryUtil.DeleteBothSubkeys(RegistryHive.ClassesRoot, String.Format(@"CLSID\{0}\InprocServer32", a_guid));
            SetupRegistryUtil.DeleteBothSubkeys(RegistryHive.ClassesRoot, String.Format(@"CLSID\{0}\ProgId", a_guid));
            SetupRegistryUtil.DeleteBothSubkeys(RegistryHive.ClassesRoot, String.Format(@"CLSID\{0}", a_guid)); 
        }

        /// <summary>
        /// Points an existing registration at a single-folder layout: both views get the same
        /// CodeBase, with no x86 or x64 subfolder. a_newPath must end with a forward slash.
        /// </summary>
        private void UpdateRegistedShellExtensions64( String a_newPath, String a_guid)
        {
            SetupRegistryUtil.SetBothValues(RegistryHive.ClassesRoot, "CLSID\\" + a_guid + "\\InprocServer32", "CodeBase", "file:///" + a_newPath + "AS.ShellExtensions.DLL");
            SetupRegistryUtil.SetBothValues(RegistryHive.ClassesRoot, "CLSID\\" + a_guid + "\\InprocServer32\\1.0.0.0", "CodeBase", "file:///" + a_newPath + "AS.ShellExtensions.DLL");
        }

        /// <summary>
        /// Points an existing registration at the layout RegisterShellExtensions writes, with x86
        /// and x64 subfolders; the view selected by true is written only on a 64-bit OS. Other
        /// values, such as Assembly and Class, are left as they are.
        /// </summary>
        private void UpdateRegistedShellExtensions70(String a_newPath, String a_guid)
        {
            String x86Path = a_newPath + "x86/";
            String x64Path = a_newPath + "x64/";

            SetupRegistryUtil.SetValue(RegistryHive.ClassesRoot, "CLSID\\" + a_guid + "\\InprocServer32", "CodeBase", "file:///" + x86Path + "AS.ShellExtensions.DLL", false);
            SetupRegistryUtil.SetValue(RegistryHive.ClassesRoot, "CLSID\\" + a_guid + "\\InprocServer32\\1.0.0.0", "CodeBase", "file:///" + x86Path + "AS.ShellExtensions.DLL", false);

            if(Environment.Is64BitOperatingSystem)
            {
                SetupRegistryUtil.SetValue(RegistryHive.ClassesRoot, "CLSID\\" + a_guid + "\\InprocServer32", "CodeBase", "file:///" + x64Path + "AS.ShellExtensions.DLL",true);
                SetupRegistryUtil.SetValue(RegistryHive.ClassesRoot, "CLSID\\" + a_guid + "\\InprocServer32\\1.0.0.0", "CodeBase", "file:///" + x64Path + "AS.ShellExtensions.DLL",true);
            }
        }

        /// <summary>
        /// Registers the four managed shell handlers from a_installPath after removing the older
        /// native icon-handler CLSID, which UpdateFileAssociations writes for 6.x installs. Any
        /// exception silently stops the remaining registrations.
        /// </summary>
        public void AddASIconHandlerRegistry(String a_installPath)
        {
            try
            {
                // Install Path
                String asvsPath = a_installPath.Replace('\\', '/');

                // InprocServer32 is deleted before its parent so the parent key is empty when it
                // is removed.
                SetupRegistryUtil.DeleteBothSubkeys(RegistryHive.ClassesRoot, @"CLSID\{C39BA951-C986-4ba8-A082-AB6B92EEA2C7}\InprocServer32");

                SetupRegistryUtil.DeleteBothSubkeys(RegistryHive.ClassesRoot, @"CLSID\{C39BA951-C986-4ba8-A082-AB6B92EEA2C7}");

                //Project Icon Handler
                RegisterShellExtensions(asvsPath, "ProjectIconHandler", "{915BF03A-8880-4C5D-B563-7470D99C8E8D}");
                
                //Project tooltip
                RegisterShellExtensions(asvsPath, "ProjectInfoTipHandler", "{447FDCD4-6FFA-49A1-8201-EE874432A625}");

                //Catalog IconHandler
                RegisterShellExtensions(asvsPath, "CatalogueIconHandler", "{CD81524D-E0B4-4E7A-9026-8E0F0ECB97A9}");

                //Catalog tooltip
                RegisterShellExtensions(asvsPath, "CatalogueInfoTipHandler", "{8E66EB18-B30E-4234-B9F7-B8B05F439BC2}");
            }
            catch
            {
            } 
        }

        /// <summary>
        /// Points file handlers at the newest installation left once a_versionCourante is excluded.
        /// A 7.0-or-later install gets the four handlers with x86/x64 subfolders. Failing that, a
        /// 6.4-or-later install with srNumber of at least 3 gets the single-folder layout. Either
        /// case returns at once. When neither exists, the handlers are unregistered, and the method
        /// then tries a 6.0-or-later install for the version-selector verbs and native icon
        /// handler. If there is none, an MSI-installed 5.x product gets plain extension keys;
        /// otherwise those keys are removed.
        /// </summary>
        public void UpdateFileAssociations(String a_versionCourante)
        {
            try
            {
                int srNumber = 0;
                String systemInstallationPath = String.Empty;
                String systemInstallationPathTemp = String.Empty;

                // 7.X installation path
                String version7x = "7.0.0.0";
                String latestInstallationPath7 = GetLatestInstallationPath(version7x, a_versionCourante, out srNumber);
            
            
                // iso 6.x installation path
                if (String.IsNullOrEmpty(latestInstallationPath7))
                {
                    String version6x = "6.4.0.0";
                    systemInstallationPathTemp = GetLatestInstallationPath(version6x, a_versionCourante, out srNumber);

                    // srNumber is the third digit of the chosen entry's fourth version field: 2305
                    // gives 0 and fails this test, while 1234 gives 3 and passes.
                    if( !String.IsNullOrEmpty(systemInstallationPathTemp) && srNumber >= 3)
                    {
                        systemInstallationPath = systemInstallationPathTemp.Replace('\\', '/');

                        UpdateRegistedShellExtensions64(systemInstallationPath, "{915BF03A-8880-4C5D-B563-7470D99C8E8D}");
                        UpdateRegistedShellExtensions64(systemInstallationPath, "{447FDCD4-6FFA-49A1-8201-EE874432A625}");
                        UpdateRegistedShellExtensions64(systemInstallationPath, "{CD81524D-E0B4-4E7A-9026-8E0F0ECB97A9}");
                        UpdateRegistedShellExtensions64(systemInstallationPath, "{8E66EB18-B30E-4234-B9F7-B8B05F439BC2}");
                        return;
                    }
                }
                else
                {
                    systemInstallationPath = latestInstallationPath7.Replace('\\', '/');

                    UpdateRegistedShellExtensions70(systemInstallationPath, "{915BF03A-8880-4C5D-B563-7470D99C8E8D}");
                    UpdateRegistedShellExtensions70(systemInstallationPath, "{447FDCD4-6FFA-49A1-8201-EE874432A625}");
                    UpdateRegistedShellExtensions70(systemInstallationPath, "{CD81524D-E0B4-4E7A-9026-8E0F0ECB97A9}");
                    UpdateRegistedShellExtensions70(systemInstallationPath, "{8E66EB18-B30E-4234-B9F7-B8B05F439BC2}");
                    return;
                }

                // Reached only when no branch above returned, and both assignments to
                // systemInstallationPath sit in those branches, so the path is still empty and the
                // four handlers are always unregistered here.
                if (String.IsNullOrEmpty(systemInstallationPath))
                {
                    UnregisterShellExtensions("ProjectIconHandler", "{915BF03A-8880-4C5D-B563-7470D99C8E8D}");
                    UnregisterShellExtensions("ProjectInfoTipHandler", "{447FDCD4-6FFA-49A1-8201-EE874432A625}");
                    UnregisterShellExtensions("CatalogueIconHandler", "{CD81524D-E0B4-4E7A-9026-8E0F0ECB97A9}");
                    UnregisterShellExtensions("CatalogueInfoTipHandler", "{8E66EB18-B30E-4234-B9F7-B8B05F439BC2}");
                }

                // 6.X installation dir
                String version60x = "6.0.0.0";
                String latestInstallationPath = GetLatestInstallationPath(version60x, a_versionCourante, out srNumber);

                if (!String.IsNullOrEmpty(latestInstallationPath))
                {
                    // ASVersionSelector
                    RegistryKey destkey = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(@"ASVersionSelector.Document\shell\open\command", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    // latestInstallationPath is joined directly to the executable name, so the
                    // stored install path must end with a backslash; %1 is the file that was
                    // opened.
                    destkey.SetValue("", "\"" + latestInstallationPath + "ASVersionSelector.exe\" \"%1\"");
                    destkey.Close();

                    // print
                    destkey = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(@"ASVersionSelector.Document\shell\print\command", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    destkey.SetValue("", "\"" + latestInstallationPath + "ASVersionSelector.exe\" /p \"%1\"");
                    destkey.Close();

                    // printto
                    destkey = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(@"ASVersionSelector.Document\shell\printto\command", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    // printto passes the file, printer, driver and port arguments that the shell
                    // substitutes into %1 to %4.
                    destkey.SetValue("", "\"" + latestInstallationPath + "ASVersionSelector.exe\" /p \"%1\" \"%2\" \"%3\" \"%4\"");
                    destkey.Close();

                    // asiconhandler
                    SetupRegistryUtil.SetBothValues(RegistryHive.ClassesRoot, @"CLSID\{C39BA951-C986-4ba8-A082-AB6B92EEA2C7}", "", "ASIconHandlerShlExt Class");
                    SetupRegistryUtil.SetBothValues(RegistryHive.ClassesRoot, @"CLSID\{C39BA951-C986-4ba8-A082-AB6B92EEA2C7}\InprocServer32", "ThreadingModel", "Apartment");
                    // The native icon handler DLL is taken from the same 6.x installation folder;
                    // AddASIconHandlerRegistry removes these keys again when it registers the
                    // managed handlers.
                    SetupRegistryUtil.SetBothValues(RegistryHive.ClassesRoot, @"CLSID\{C39BA951-C986-4ba8-A082-AB6B92EEA2C7}\InprocServer32", "", latestInstallationPath + "asiconhandler.dll");
                }
                else if(IsInstalledAS5OrOlder())
                {
                    //REG_DELETE_CLS_ROOT_KEY ASVersionSelector.Document
                    DeleteClassesRootSubKey("ASVersionSelector.Document");

                    // ASR extension
                    DeleteClassesRootSubKey(".asr");

                    // Each extension key is deleted and then recreated, so only the default value
                    // and a ShellNew subkey under the document class remain. .asr maps to the
                    // runtime document class, and .pr4, .pr5 and .prx map to the project class.
                    RegistryKey asrKey = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(@".asr");
                    asrKey.SetValue("", "ASProjetRuntime.Document");
                    // CreateSubKey returns an open key, which is closed at once because only the
                    // key's existence matters.
                    asrKey.CreateSubKey("ASProjetRuntime.Document\\ShellNew").Close();
                    asrKey.Close();

                    // PR4 extension
                    DeleteClassesRootSubKey(".pr4");

                    asrKey = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(@".pr4");
                    asrKey.SetValue("", "ASProjet.Document");
                    asrKey.CreateSubKey("ASProjet.Document\\ShellNew").Close();
                    asrKey.Close();

                    // PR5 extension
                    DeleteClassesRootSubKey(".pr5");

                    asrKey = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(@".pr5");
                    asrKey.SetValue("", "ASProjet.Document");
                    asrKey.CreateSubKey("ASProjet.Document\\ShellNew").Close();
                    asrKey.Close();

                    // PRx extension
                    DeleteClassesRootSubKey(".prx");

                    asrKey = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(@".prx");
                    asrKey.SetValue("", "ASProjet.Document");
                    asrKey.CreateSubKey("ASProjet.Document\\ShellNew").Close();
                    asrKey.Close();
                }
                else
                {
                    //REG_DELETE_CLS_ROOT_KEY .asr
                    DeleteClassesRootSubKey(".asr");

                    //REG_DELETE_CLS_ROOT_KEY .pr4
                    DeleteClassesRootSubKey(".pr4");

                    //REG_DELETE_CLS_ROOT_KEY .pr5
                    DeleteClassesRootSubKey(".pr5");

                    //REG_DELETE_CLS_ROOT_KEY .prx
                    DeleteClassesRootSubKey(".prx");

                    //REG_DELETE_CLS_ROOT_KEY ASProjet.Document
                    DeleteClassesRootSubKey("ASProjet.Document");

                    //REG_DELETE_CLS_ROOT_KEY ASVersionSelector.Document
                    DeleteClassesRootSubKey("ASVersionSelector.Document");

                    // de la DLL
                    SetupRegistryUtil.DeleteBothSubkeys(RegistryHive.ClassesRoot, @"CLSID\{C39BA951-C986-4ba8-A082-AB6B92EEA2C7}\InprocServer32");

                    // The child InprocServer32 key is removed before this parent, and this branch
                    // leaves no extension, document-class or icon-handler keys behind.
                    SetupRegistryUtil.DeleteBothSubkeys(RegistryHive.ClassesRoot, @"CLSID\{C39BA951-C986-4ba8-A082-AB6B92EEA2C7}");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes a whole subtree under HKEY_CLASSES_ROOT and ignores errors, so a key that
        /// doesn't exist is skipped without stopping the deletions around it.
        /// </summary>
        private void DeleteClassesRootSubKey(String a_subkey)
        {
            try
            {
                Microsoft.Win32.Registry.ClassesRoot.DeleteSubKeyTree(a_subkey);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the install path of the highest registered version above a_asMajorVersion,
        /// skipping the version being uninstalled, and reports that entry's SR digit through
        /// a_srNumber. Returns an empty string with a_srNumber set to 0 when no entry qualifies, or
        /// when any of the four registry lookups throws.
        /// </summary>
        private String GetLatestInstallationPath(String a_asMajorVersion, String a_uninstallVersion, out int a_srNumber)
        {
            String latestVersion = a_asMajorVersion;
            String latestInstallPath = "";
            a_srNumber = 0;

            try
            {
                // Looking from Windows Registry
                List<KeyValuePair<String, String>> tupleList = GetListVersionPaths(kHKLMTordarelKey, true);
                tupleList.AddRange(GetListVersionPaths(kHKLMTordarelIncKey, true));
                tupleList.AddRange(GetListVersionPaths(kHKLMTordarelKey, false));
                tupleList.AddRange(GetListVersionPaths(kHKLMTordarelIncKey, false));

                foreach (KeyValuePair<String, String> currentTuple in tupleList)
                {
                    try
                    {
                        // Exact string match, so the version being removed is never chosen, even
                        // when it is the highest.
                        if (currentTuple.Key != a_uninstallVersion)
                        {
                            String[] tokens = currentTuple.Key.Split('.');
                            if (tokens.Length == 4)
                            {
                                // This is to transform a Service release number to a Weekly number
                                int transformWeekToSR = int.Parse(tokens[3]) + 9 - int.Parse(tokens[3].Substring(0, 1));
                                String transformedVersion = tokens[0] + "." + tokens[1] + "." + transformWeekToSR.ToString() + "." + tokens[3];

                                // Higher version and is est installation
                                if (SetupScript.CompareVersion(latestVersion, transformedVersion) < 0)
                                {
                                    latestVersion = transformedVersion;
                                    latestInstallPath = currentTuple.Value;

                                    // Third character of the fourth field; for example, 1234 gives
                                    // 3.
                                    a_srNumber = int.Parse(tokens[3].Substring(2, 1));
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                return latestInstallPath;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Collects (Version, AS_Install_Path) pairs from every subkey with the product-name prefix
        /// under the given HKEY_LOCAL_MACHINE key, in the view chosen by a_win64. A key that can't
        /// be opened yields an empty list. The finally blocks close each opened handle even when a
        /// read throws, and the exception still reaches GetLatestInstallationPath.
        /// </summary>
        private List<KeyValuePair<String, String>> GetListVersionPaths(String a_tordarelKeyPath, bool a_win64)
        {
            List<KeyValuePair<String, String>> tupleList = new List<KeyValuePair<String, String>>();
            UIntPtr tordarelKey = UIntPtr.Zero;

            try
            {
                tordarelKey = SetupRegistryUtil.OpenKey(RegistryHive.LocalMachine, a_tordarelKeyPath, a_win64);
                if (!tordarelKey.Equals(UIntPtr.Zero))
                {
                    List<String> tordarelSubkeys = SetupRegistryUtil.EnumerateSubkeys(tordarelKey);

                    foreach (String tordarelSubKey in tordarelSubkeys)
                    {
                        UIntPtr autoKey = UIntPtr.Zero;

                        try
                        {
                            if (tordarelSubKey.StartsWith("Automation Studio"))
                            {
                                autoKey = SetupRegistryUtil.OpenKey(tordarelKey, tordarelSubKey, a_win64);
                                if (!autoKey.Equals(UIntPtr.Zero))
                                {
                                    String installPath = SetupRegistryUtil.GetOpenedKeyValue(autoKey, "AS_Install_Path");
                                    String version = SetupRegistryUtil.GetOpenedKeyValue(autoKey, "Version");

                                    // The values are not checked here; GetLatestInstallationPath
                                    // later skips any entry whose version does not split into four
                                    // fields.
                                    tupleList.Add(new KeyValuePair<String, String>(version, installPath));
                                }
                            }
                        }
                        finally
                        {
                            if (!autoKey.Equals(UIntPtr.Zero))
                            {
                                SetupRegistryUtil.CloseKey(autoKey);
                            }
                        }
                    }
                }
            }
            finally
            {
                if (!tordarelKey.Equals(UIntPtr.Zero))
                {
                    SetupRegistryUtil.CloseKey(tordarelKey);
                }
            }

            return tupleList;
        }

        /// <summary>
        /// True only when Windows Installer reports the 5.x product code in the default installed
        /// state; absent, advertised and unknown products all return false.
        /// </summary>
        private bool IsInstalledAS5OrOlder()
        {
            bool retVal = false;

            int state = SetupScript.MsiQueryProductState(kAS5xVersionProductCode);
            if (state == SetupScript.kInstallState_Default)
            {
                retVal = true;
            }

            return retVal;
        }

        private static int CompareVersion(String a_version1, String a_version2)
        {
            try
            {
                System.Version version1 = new System.Version(a_version1);
                System.Version version2 = new System.Version(a_version2);

                return version1.CompareTo(version2);
            }
            catch
            {
                return 0;
            }
        }
    }
}
