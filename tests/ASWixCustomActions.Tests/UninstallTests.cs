/*
 * Runs the "Pro" uninstall with the install folder either empty or holding user.log, and with two
 * edition shortcuts on the desktop folder that XDG_DESKTOP_DIR points at. The install folder
 * should remain only when it held the file. The Professional shortcut must go and the Educational
 * one stay, so the shortcut deleted follows the build.
 */
using System;
using System.IO;
using Xunit;

namespace ASWixCustomActions.Tests
{
    public class UninstallTests : CustomActionTest
    {
        /// <summary>
        /// The install folder goes only when empty, and the edition's desktop shortcut is deleted.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UninstallRemovesAnEmptyInstallFolderAndTheShortcut(bool a_holdsFile)
        {
            Directory.CreateDirectory(m_installDir);
            if (a_holdsFile)
            {
                Write(m_installDir + "user.log");
            }
            Write(Path.Combine(m_root, "Desktop", "Automation Studio 9.0 Professional.lnk"));
            Write(Path.Combine(m_root, "Desktop", "Automation Studio 9.0 Educational.lnk"));

            Uninstall("Pro");

            Assert.Equal(a_holdsFile, Directory.Exists(m_installDir));
            Assert.False(File.Exists(Path.Combine(m_root, "Desktop", "Automation Studio 9.0 Professional.lnk")));
            Assert.True(File.Exists(Path.Combine(m_root, "Desktop", "Automation Studio 9.0 Educational.lnk")));
        }
    }
}
