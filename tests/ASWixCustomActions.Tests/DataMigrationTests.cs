/*
 * Lays out an Automation Studio E8.0 roaming and program-data tree, an older E7.1 folder and a
 * partly filled E9.0 program-data folder, then runs the install custom action and checks what ends
 * up in the E9.0 folders. Files are written through the base class's Write, Roaming and
 * ProgramData helpers, so roaming data sits under the per-test config root, while program data
 * sits in the machine-wide folder that Dispose deletes. Install asserts Success, so each test
 * checks only the files the action leaves: which are copied, which are skipped, which read-only
 * targets are overwritten, and which Libraries duplicates are pruned.
 */
using System;
using System.IO;
using Xunit;

namespace ASWixCustomActions.Tests
{
    /// <summary>
    /// The newest earlier version's roaming and program data are carried into this edition's
    /// folders, then Libraries files that duplicate Internal Libraries are removed.
    /// </summary>
    public class DataMigrationTests : CustomActionTest
    {
        private const String kPast = "Automation Studio E8.0";
        /// <summary>
        /// With an "Edu" build, every carried file is expected under this folder name, in both
        /// roaming and program data.
        /// </summary>
        private const String kCurrent = "Automation Studio E9.0";

        private void WriteEducationalData()
        {
            Write(Roaming(kPast + "/user.txt"), "8.0");
            Write(Roaming(kPast + "/Layouts/Docking/docking.xml"), "8.0");
            Write(Roaming(kPast + "/ASSettings.db"));
            // The E7.1 files are older than kPast, and the test expects them not to be carried
            // over.
            Write(Roaming("Automation Studio E7.1/older.txt"));

            Write(ProgramData(kPast + "/Models/model.txt"), "8.0");
            // This file is read-only in the source folder, and it is still expected to be absent
            // from the destination.
            Write(ProgramData(kPast + "/locked.txt"), "", true);
            Write(ProgramData(kPast + "/ASSpoolPosition.db"));
            Write(ProgramData(kPast + "/ASEnterpriseStandards(1).db"));
            Write(ProgramData(kPast + "/ASManifoldElements.ctgx"));
            Write(ProgramData(kPast + "/GDA_AS.db"), "past");
            Write(ProgramData(kPast + "/notes.txt"), "past");
            Write(ProgramData("Automation Studio E7.1/older.txt"));

            // The destination copies are read-only, which separates GDA_AS.db (overwritten) from
            // notes.txt (kept) in the assertions.
            Write(ProgramData(kCurrent + "/GDA_AS.db"), "current", true);
            Write(ProgramData(kCurrent + "/notes.txt"), "current", true);
            Write(ProgramData(kCurrent + "/Internal Libraries/Valves/valve.lib"));
            // valve.lib has a twin under Internal Libraries and is expected to be deleted;
            // mine.lib has none and must survive.
            Write(ProgramData(kCurrent + "/Libraries/Valves/valve.lib"));
            Write(ProgramData(kCurrent + "/Libraries/Valves/mine.lib"));
        }

        [Fact]
        public void EducationalInstallCarriesOverTheNewestPastVersion()
        {
            WriteEducationalData();

            Install("Edu");

            Assert.Equal("8.0", File.ReadAllText(Roaming(kCurrent + "/user.txt")));
            Assert.Equal("8.0", File.ReadAllText(Roaming(kCurrent + "/Layouts/Docking/docking.xml")));
            // The other roaming files are carried over, but this database is expected to stay
            // behind.
            Assert.False(File.Exists(Roaming(kCurrent + "/ASSettings.db")));
            Assert.False(File.Exists(Roaming(kCurrent + "/older.txt")));

            Assert.Equal("8.0", File.ReadAllText(ProgramData(kCurrent + "/Models/model.txt")));
            foreach (String leftBehind in new[] { "locked.txt", "ASSpoolPosition.db", "ASEnterpriseStandards(1).db", "ASManifoldElements.ctgx", "older.txt" })
            {
                Assert.False(File.Exists(ProgramData(kCurrent + "/" + leftBehind)), leftBehind);
            }
            // A database on the exceptions list is replaced even when read-only; another read-only
            // file is left as it is.
            Assert.Equal("past", File.ReadAllText(ProgramData(kCurrent + "/GDA_AS.db")));
            Assert.Equal("current", File.ReadAllText(ProgramData(kCurrent + "/notes.txt")));

            Assert.False(File.Exists(ProgramData(kCurrent + "/Libraries/Valves/valve.lib")));
            Assert.True(File.Exists(ProgramData(kCurrent + "/Libraries/Valves/mine.lib")));
            Assert.True(File.Exists(ProgramData(kCurrent + "/Internal Libraries/Valves/valve.lib")));
        }

        /// <summary>
        /// No folder named in the "Simulation P" pattern exists, only "Automation Studio/6.0
        /// Simulation", yet its files still arrive under "Automation Studio Simulation P9.0" in
        /// both roaming and program data.
        /// </summary>
        [Fact]
        public void SimulationInstallFallsBackToTheOldestPastFolder()
        {
            Write(Roaming("Automation Studio/6.0 Simulation/user.txt"), "6.0");
            Write(ProgramData("Automation Studio/6.0 Simulation/model.txt"), "6.0");

            Install("Sim");

            Assert.Equal("6.0", File.ReadAllText(Roaming("Automation Studio Simulation P9.0/user.txt")));
            Assert.Equal("6.0", File.ReadAllText(ProgramData("Automation Studio Simulation P9.0/model.txt")));
        }

        [Fact]
        public void EnterpriseStandardsInstallCarriesNothingButCleansLibraries()
        {
            WriteEducationalData();

            // FOUND_ASENTERPRISESTANDARDS=1 turns off the carry-over: no roaming folder is made,
            // the model isn't copied and GDA_AS.db keeps "current". The Libraries pruning still
            // runs.
            Install("Edu", "1");

            Assert.False(Directory.Exists(Roaming(kCurrent)));
            Assert.False(File.Exists(ProgramData(kCurrent + "/Models/model.txt")));
            Assert.Equal("current", File.ReadAllText(ProgramData(kCurrent + "/GDA_AS.db")));
            Assert.False(File.Exists(ProgramData(kCurrent + "/Libraries/Valves/valve.lib")));
            Assert.True(File.Exists(ProgramData(kCurrent + "/Libraries/Valves/mine.lib")));
        }
    }
}
