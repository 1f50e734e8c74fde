/*
 * Windows Installer custom action entry points that run when an install or an uninstall is
 * finalized. Each one reads its parameters from the session's CustomActionData and picks a
 * Scripts.SetupScript subclass from the product-type value. It then calls a fixed sequence of
 * setup steps on that object. Any exception from those steps is swallowed, so the installer
 * receives success whatever happens.
 */
using Microsoft.Deployment.WindowsInstaller;

namespace ASWixCustomActions
{
    public class CustomActions
    {
        /// <summary>
        /// Keys into CustomActionData. A key that is absent from the data makes the indexer throw,
        /// and the surrounding catch then ends the remaining steps silently.
        /// </summary>
        private const string kInstallParamBuild = "INSTALL_PRODTYPE";
        private const string kInstallParamLanguage = "INSTALL_LANGUAGE";
        private const string kInstallParamCompanyName = "INSTALL_COMPANY";
        private const string kInstallParamUserName = "INSTALL_USERNAME";
        private const string kInstallParamVersionOS = "INSTALL_VERSIONOS";
        private const string kInstallParamVersionAS = "INSTALL_VERSIONAS";
        private const string kInstallParamInstallPath = "INSTALLDIR";
        private const string kInstallParamFoundASEntStd = "FOUND_ASENTERPRISESTANDARDS";
        private const string kInstallParamInstallOPC = "INSTALL_OPC";
        private const string kInstallLaunchFileUpdateTool = "INSTALL_LAUNCHFILEUPDATETOOL";

        /// <summary>
        /// Install-time steps, run in order: register the icon handler and copy folders from a
        /// previous version. Then, for every edition but "Vis", optionally run the update tool and
        /// register the OPC certificate; "Vis" initialises an RSA key instead. The DPI registry
        /// override and the version selector cleanup run last for all editions.
        /// </summary>
        [CustomAction]
        public static ActionResult BeforeInstallFinalize(Session session)
        {
            try
            {
                CustomActionData data = session.CustomActionData;
                Scripts.SetupScript setupScript = GetSetupScriptEdition(data[kInstallParamBuild]);
                
                setupScript.AddASIconHandlerRegistry(data[kInstallParamInstallPath]);
                setupScript.CopierDossiersVersionPrecedente(data[kInstallParamFoundASEntStd]);
                // The comparison is ordinal and case-sensitive, matching the switch in
                // GetSetupScriptEdition. So "vis" gets the Pro script and takes this non-Vis
                // branch.
                if (false == string.Equals(data[kInstallParamBuild], "Vis"))
                {
                    // The flag must be non-empty and equal "yes" ignoring case. "YES" runs the
                    // tool, while "1" or "true" do not.
                    if (!string.IsNullOrEmpty(data[kInstallLaunchFileUpdateTool]) && (string.Compare(data[kInstallLaunchFileUpdateTool], "yes", true) == 0))
                    {
                        setupScript.RunUpdateFileToolExe(data[kInstallParamInstallPath]);
                    }
                    setupScript.EnregistrementCertificatOPC(data[kInstallParamInstallOPC], data[kInstallParamInstallPath]);
                }
                else
                {
                    setupScript.InitRSAKey();
                }
                setupScript.SetOverrideHighDpiScalingBehaviorRegistry(data[kInstallParamInstallPath]);
                setupScript.NettoyerRegistreVersionSelector();
            }
            catch
            {
                // Do not prevent installtion, if any operation here fails for some reason ...
            }
            // Reached on every path, because the catch above absorbs all failures, so a failed
            // step never rolls back the install.
            return ActionResult.Success;
        }

        /// <summary>
        /// Uninstall-time steps: remove the install directory if it is empty, delete the folder
        /// icon, then update file associations using the INSTALL_VERSIONAS value.
        /// </summary>
        [CustomAction]
        public static ActionResult BeforeUninstallFinalize(Session session)
        {
            try
            {
                CustomActionData data = session.CustomActionData;
                Scripts.SetupScript setupScript = GetSetupScriptEdition(data[kInstallParamBuild]);

                setupScript.SupprimerRepInstallationSiVide(data[kInstallParamInstallPath]);
                setupScript.DeleteFolderIcon();
                setupScript.UpdateFileAssociations(data[kInstallParamVersionAS]);
            }
            catch
            {
                // Do not prevent installtion, if any operation here fails for some reason ...
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Maps the product-type string to a script object. Only the exact case-sensitive values
        /// "Edu", "Sim" and "Vis" select their own class; null, empty or any other value falls back
        /// to SetupScriptPro.
        /// </summary>
        private static Scripts.SetupScript GetSetupScriptEdition(string a_build)
        {
            Scripts.SetupScript setupScript;
            switch (a_build)
            {
                case "Edu": setupScript = new Scripts.SetupScriptEdu(); break;
                case "Sim": setupScript = new Scripts.SetupScriptSimPro(); break;
                case "Vis": setupScript = new Scripts.SetupScriptVis(); break;
                default: setupScript = new Scripts.SetupScriptPro(); break;
            }
            return setupScript;
        }
    }
}
