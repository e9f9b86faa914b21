/*
 * Runs the tool end to end through CmdParamsTests.Run against real temp folders and HKLM registry
 * keys, then checks its console and log output. Each test runs the tool once to create and grant
 * access, then again with the same target, which must report that nothing needs changing. Parallel
 * test execution is disabled for the assembly because Run redirects the shared Console.Out. The
 * tests need rights to create keys under LocalMachine and to change access rules.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garranix.Tools.ACAFRS.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Adds a GUID in "N" format (32 hex digits, no hyphens) so that names never clash with
        /// leftovers from earlier runs.
        /// </summary>
        private static string NewName()
        {
            return "ACAFRSTest" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// These are the output markers that together show a FullControl Allow grant to
        /// BUILTIN\Users.
        /// </summary>
        private static void AssertGranted(string sOutput)
        {
            Assert.Contains("Changing security...", sOutput);
            Assert.Contains("User: BUILTIN\\Users", sOutput);
            Assert.Contains("Type: Allow", sOutput);
            Assert.Contains("Rights: FullControl", sOutput);
        }

        [Fact]
        public void FolderIsCreatedGrantedThenLeftAlone()
        {
            string sDir = Path.Combine(Path.GetTempPath(), NewName());
            try
            {
                string sOutput = CmdParamsTests.Run("/V", "/D:" + sDir);
                Assert.True(System.IO.Directory.Exists(sDir));
                Assert.Contains("Folder did not exist. Created.", sOutput);
                AssertGranted(sOutput);

                sOutput = CmdParamsTests.Run("/V", "/D:" + sDir);
                Assert.Contains(String.Format("The folder <{0}> does not need a change in access rights.", sDir), sOutput);
                Assert.DoesNotContain("Changing security...", sOutput);
            }
            finally
            {
                System.IO.Directory.Delete(sDir, true);
            }
        }

        [Fact]
        public void RegistryKeyIsCreatedGrantedThenLeftAlone()
        {
            string sRegKey = @"SOFTWARE\" + NewName();
            try
            {
                string sOutput = CmdParamsTests.Run("/V", "/K:" + sRegKey);
                AssertGranted(sOutput);
                Assert.NotNull(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(sRegKey));

                // Uses the "=" form of the long option name, which must reach the same key.
                sOutput = CmdParamsTests.Run("/V", "/Key=" + sRegKey);
                Assert.Contains(String.Format("The registry key <{0}> does not need a change in access rights.", sRegKey), sOutput);
                Assert.DoesNotContain("Changing security...", sOutput);

                // Appending 300 characters makes the key name too long. The error is expected as
                // printed "ERROR (ArgumentException): " text rather than as a thrown exception.
                sOutput = CmdParamsTests.Run("/K:" + sRegKey + new string('x', 300));
                Assert.Contains("ERROR (ArgumentException): ", sOutput);
            }
            finally
            {
                // With false, cleanup does not throw if the key was never created.
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(sRegKey, false);
            }
        }

        [Fact]
        public void DefaultRunDoesTheAcaKeyAndFolders()
        {
            // The first run makes sure the default targets are already set up. The second run must
            // then find SOFTWARE\ACA and both ACA folders unchanged. Nothing is cleaned up
            // afterwards.
            CmdParamsTests.Run("/V");
            string sOutput = CmdParamsTests.Run("/V");
            Assert.Contains(@"The registry key <SOFTWARE\ACA> does not need a change in access rights.", sOutput);
            foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.ProgramFiles })
            {
                string sDir = Environment.GetFolderPath(folder) + @"\ACA";
                Assert.Contains(String.Format("The folder <{0}> does not need a change in access rights.", sDir), sOutput);
            }
        }

        [Fact]
        public void EmptyFolderPrintsErrorAndHint()
        {
            string sOutput = CmdParamsTests.Run("/D:");
            Assert.Contains("Error: ", sOutput);
            Assert.Contains("Use ACAFRS -h for help.", sOutput);
        }

        [Fact]
        public void LogHoldsTheRunInOrder()
        {
            string sHelp = CmdParamsTests.Run("/?");
            int iStart = sHelp.IndexOf("Create logfile ") + "Create logfile ".Length;
            // The log path runs from "Create logfile " to the end of that help line; Trim drops a
            // trailing '\r' left by CRLF line endings.
            string sLogFile = sHelp.Substring(iStart, sHelp.IndexOf('\n', iStart) - iStart).Trim();
            string sDir = Path.Combine(Path.GetTempPath(), NewName());
            try
            {
                CmdParamsTests.Run("/L", "/D:" + sDir);
                string sLog = File.ReadAllText(sLogFile);
                // The log file can hold earlier runs, so only the text from the last start marker
                // onwards is checked.
                sLog = sLog.Substring(sLog.LastIndexOf("ACAFRS started."));

                int iPos = 0;
                foreach (string sLine in new[] { "  /L", "  /D:" + sDir, "Folder did not exist. Created.", "Security of folder: " + sDir,
                                                 "Changing security...", "new security settings:", "User: BUILTIN\\Users",
                                                 "Type: Allow", "Rights: FullControl", "ACAFRS finished." })
                {
                    // Each line is searched for only after the end of the previous match. A
                    // missing line gives -1, which fails because iPos is never negative.
                    int iNext = sLog.IndexOf(sLine, iPos);
                    Assert.True(iNext >= iPos, "Missing or out of order: " + sLine);
                    iPos = iNext + sLine.Length;
                }
                // Splitting on "User: " yields one more piece than there are matches, so exactly
                // one user entry must appear in this run.
                Assert.Equal(1, sLog.Split(new[] { "User: " }, StringSplitOptions.None).Length - 1);
            }
            finally
            {
                System.IO.Directory.Delete(sDir, true);
            }
        }
    }
}
