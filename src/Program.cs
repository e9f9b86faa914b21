/*
 * Grants the built-in Users group an inheritable full-control allow rule on a registry key under
 * HKEY_LOCAL_MACHINE and on directories, creating the key or directory first when it is missing.
 * Main reads switches through CmdParams, picks the targets and calls Set_RegistrySecurity and
 * Set_DirectorySecurity. Each of these reads the current access control and asks the matching
 * NeedsChange method whether an equal rule already exists. Only when none exists does it add the
 * rule and write it back. The Show_ methods print the rules to the console for /V, and the Log_
 * methods append them to LOGFILE for /L, both before and after the change.
 */
using System;
using System.IO;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace Garranix.Tools.ACAFRS
{
    partial class Program
    {
        /// <summary>
        /// Fixed log path. The help text prints it, and the error path in Main writes here even
        /// without /L.
        /// </summary>
        private static string LOGFILE = @"C:\ACA\Logs\ACAFRS.log";

        /// <summary>
        /// Prefixes each line with the local time and opens and closes the file on every call, so
        /// each line is on disk before the next step runs. The log directory is created on first
        /// use.
        /// </summary>
        private static void Log_WriteLine(string sLine)
        {
            string sLogLine = String.Format("{0} {1}", DateTime.Now, sLine);

            if (!Directory.Exists(Path.GetDirectoryName(LOGFILE)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LOGFILE));
            }
            if (!File.Exists(LOGFILE))
            {
                StreamWriter streamWriter = File.CreateText(LOGFILE);
                streamWriter.WriteLine(sLogLine);
                streamWriter.Close();
            }
            else
            {
                StreamWriter streamWriter = File.AppendText(LOGFILE);
                streamWriter.WriteLine(sLogLine);
                streamWriter.Close();
            }
        }
        /// <summary>
        /// Writes each rule as three lines followed by a blank line, so the states before and after
        /// a change can be compared in the log.
        /// </summary>
        private static void Log_DirectorySecurity(DirectorySecurity security)
        {
            Log_WriteLine("Current directory access rules:");
            // Both flags true list explicit and inherited rules. NTAccount turns SIDs into
            // readable names such as BUILTIN\Users.
            AuthorizationRuleCollection rules = security.GetAccessRules(true, true, typeof(NTAccount));
            foreach (FileSystemAccessRule rule in rules)
            {
                string sMsg = String.Format("        User: {0}", rule.IdentityReference);
                Log_WriteLine(sMsg);
                sMsg = String.Format("        Type: {0}", rule.AccessControlType);
                Log_WriteLine(sMsg);
                sMsg = String.Format("      Rights: {0}", rule.FileSystemRights);
                Log_WriteLine(sMsg);

                Log_WriteLine("");
            }
        }
        /// <summary>
        /// Registry counterpart of Log_DirectorySecurity, with the same layout.
        /// </summary>
        private static void Log_RegistrySecurity(RegistrySecurity security)
        {
            Log_WriteLine("Current registry access rules:");
            AuthorizationRuleCollection rules = security.GetAccessRules(true, true, typeof(NTAccount));
            foreach (RegistryAccessRule rule in rules)
            {
                string sMsg = String.Format("        User: {0}", rule.IdentityReference);
                Log_WriteLine(sMsg);
                sMsg = String.Format("        Type: {0}", rule.AccessControlType);
                Log_WriteLine(sMsg);
                sMsg = String.Format("      Rights: {0}", rule.RegistryRights);
                Log_WriteLine(sMsg);

                Log_WriteLine("");
            }
        }
        /// <summary>
        /// Runs only when /L is given or when Main's catch handles an error. It echoes each raw
        /// argument on its own line.
        /// </summary>
        private static void Log_Header(string[] args)
        {

            Log_WriteLine("============================== ACAFRS started. ===============================");
            Log_WriteLine("Arguments:");
            foreach (string arg in args)
            {
                Log_WriteLine("  " + arg);
            }
        }
        private static void Log_Footer()
        {
            Log_WriteLine("============================== ACAFRS finished. ==============================");
        }

        /// <summary>
        /// Returns false as soon as one rule, explicit or inherited, has the same identity,
        /// allow/deny type and exact rights as the wanted rule. Inheritance and propagation flags
        /// are not compared, so a Users full-control allow rule limited to the directory itself
        /// also counts as present.
        /// </summary>
        private static bool DirectorySecurityNeedsChange(DirectorySecurity security, FileSystemAccessRule rule)
        {
            bool bNeedsChange = true;
            // Rules are read as SecurityIdentifier so they compare like with like against the
            // SID-based rule built by the caller; read as NTAccount, a name would be compared with
            // a SID and never match.
            AuthorizationRuleCollection rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier));
            foreach (FileSystemAccessRule existingRule in rules)
            {
                // Rights must be equal, not merely included: FileSystemRights is a flag set, so a
                // Users rule with ReadAndExecute or Modify does not satisfy the FullControl rule
                // and leads to a change.
                if ((existingRule.IdentityReference.Equals(rule.IdentityReference))
                && (existingRule.AccessControlType == rule.AccessControlType)
                && (existingRule.FileSystemRights == rule.FileSystemRights))
                {
                    bNeedsChange = false;
                    break;
                }
            }
            return bNeedsChange;
        }

        /// <summary>
        /// Same test as DirectorySecurityNeedsChange, applied to registry rules and RegistryRights.
        /// </summary>
        private static bool RegistrySecurityNeedsChange(RegistrySecurity security, RegistryAccessRule rule)
        {
            bool bNeedsChange = true;
            AuthorizationRuleCollection rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier));
            foreach (RegistryAccessRule existingRule in rules)
            {
                if ((existingRule.IdentityReference.Equals(rule.IdentityReference))
                && (existingRule.AccessControlType == rule.AccessControlType)
                && (existingRule.RegistryRights == rule.RegistryRights))
                {
                    bNeedsChange = false;
                    break;
                }
            }
            return bNeedsChange;
        }

        /// <summary>
        /// Console counterparts of the Log_ methods, used only with /V.
        /// </summary>
        private static void Show_DirectorySecurity(DirectorySecurity security)
        {
            Console.WriteLine("\r\nCurrent directory access rules:\r\n");
            AuthorizationRuleCollection rules = security.GetAccessRules(true, true, typeof(NTAccount));
            foreach (FileSystemAccessRule rule in rules)
            {
                Console.WriteLine("        User: {0}", rule.IdentityReference);
                Console.WriteLine("        Type: {0}", rule.AccessControlType);
                Console.WriteLine("      Rights: {0}", rule.FileSystemRights);
                Console.WriteLine();
            }
        }
        private static void Show_RegistrySecurity(RegistrySecurity security)
        {
            Console.WriteLine("\r\nCurrent registry access rules:\r\n");
            AuthorizationRuleCollection rules = security.GetAccessRules(true, true, typeof(NTAccount));
            foreach (RegistryAccessRule rule in rules)
            {
                Console.WriteLine("        User: {0}", rule.IdentityReference);
                Console.WriteLine("        Type: {0}", rule.AccessControlType);
                Console.WriteLine("      Rights: {0}", rule.RegistryRights);
                Console.WriteLine();
            }
        }
        /// <summary>
        /// Works on whatever path it is given. Existing rules are kept; the new rule is merged into
        /// the descriptor read from the directory, and the result is written back.
        /// </summary>
        private static void Set_DirectorySecurity(string sDir, bool bVerbose, bool bLog)
        {
            if (!Directory.Exists(sDir))
            {
                Directory.CreateDirectory(sDir);
                if (bVerbose) Console.WriteLine("Folder did not exist. Created.");
                if (bLog) Log_WriteLine("Folder did not exist. Created.");
            }

            DirectorySecurity security = Directory.GetAccessControl(sDir);
            // The BUILTIN\Users SID needs no domain SID, hence null.
            SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            // ObjectInherit plus ContainerInherit with PropagationFlags.None make the rule apply
            // to the directory, its files and its subdirectories at every depth.
            FileSystemAccessRule rule = new FileSystemAccessRule(sid
                                                                 , FileSystemRights.FullControl
                                                                 , InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit
                                                                 , PropagationFlags.None
                                                                 , AccessControlType.Allow);

            // When an equal rule exists, nothing is written and only the note in the else branch
            // is printed or logged.
            if (DirectorySecurityNeedsChange(security, rule))
            {
                if (bVerbose)
                {
                    Console.WriteLine("This changes security on a directory.");
                    Console.WriteLine("Directory = " + sDir);
                   Show_DirectorySecurity(security);
                    Console.WriteLine("Changing security...");
                }

                if (bLog)
                {
                    Log_WriteLine("Security of folder: " + sDir);
                    Log_DirectorySecurity(security);
                    Log_WriteLine("Changing security...");
                }

                // AddAccessRule changes only the in-memory descriptor; disk is untouched until
                // SetAccessControl. An exception thrown there is not caught in this method and
                // reaches the catch in Main.
                security.AddAccessRule(rule);
                Directory.SetAccessControl(sDir, security);

                if (bVerbose)
                {
                    // Prints the in-memory descriptor after the change, not one read back from
                    // disk.
                    Show_DirectorySecurity(security);
                }
                if (bLog)
                {
                    Log_WriteLine("new security settings:");
                    Log_DirectorySecurity(security);
                }
            }
            else
            {
                string sMsg = String.Format("The folder <{0}> does not need a change in access rights.", sDir);
                if (bLog) Log_WriteLine(sMsg);
                if (bVerbose) Console.WriteLine(sMsg);
            }
        }
        /// <summary>
        /// Opens or creates the key below HKEY_LOCAL_MACHINE, then applies the same check, add and
        /// write sequence as Set_DirectorySecurity.
        /// </summary>
        private static void Set_RegistrySecurity(string sRegKey, bool bVerbose, bool bLog)
        {
            RegistryKey objSubKey;
            RegistrySecurity rSec; 

            try
            {
                // CreateSubKey opens an existing key or creates a missing one, so a first run and
                // a repeated run follow the same path.
                objSubKey = Registry.LocalMachine.CreateSubKey(sRegKey);
                rSec = objSubKey.GetAccessControl();
            }
            catch (ArgumentNullException ex)
            {
                Console.WriteLine("ERROR (ArgumentNulException): " + ex.Message);
                if (bLog)
                {
                    Log_WriteLine("ERROR (ArgumentNulException): " + ex.Message);
                    Log_WriteLine("Aborting...");
                }
                return;
            }
            catch (SecurityException ex)
            {
                Console.WriteLine("ERROR (SecurityException): " + ex.Message);
                if (bLog)
                {
                    Log_WriteLine("ERROR (SecurityException): " + ex.Message);
                    Log_WriteLine("Aborting...");
                }
                return;
            }
            catch (ArgumentException ex)
            {
                Console.WriteLine("ERROR (ArgumentException): " + ex.Message);
                if (bLog)
                {
                    Log_WriteLine("ERROR (ArgumentException): " + ex.Message);
                    Log_WriteLine("Aborting...");
                }
                return;
            }
            catch (ObjectDisposedException ex)
            {
                Console.WriteLine("ERROR (ObjectDisposedException): " + ex.Message);
                if (bLog)
                {
                    Log_WriteLine("ERROR (ObjectDisposedException): " + ex.Message);
                    Log_WriteLine("Aborting...");
                }
                return;
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.WriteLine("ERROR (UnauthorizedAccessException): " + ex.Message);
                if (bLog)
                {
                    Log_WriteLine("ERROR (UnauthorizedAccessException): " + ex.Message);
                    Log_WriteLine("Aborting...");
                }
                return;
            }
            catch (InvalidOperationException ex)
            {
                Console.WriteLine("ERROR (InvalidOperationException): " + ex.Message);
                if (bLog)
                {
                    Log_WriteLine("ERROR (InvalidOperationException): " + ex.Message);
                    Log_WriteLine("Aborting...");
                }
                return;
            }
            catch (IOException ex)
            {
                Console.WriteLine("ERROR (IOException): " + ex.Message);
                if (bLog)
                {
                    Log_WriteLine("ERROR (IOException): " + ex.Message);
                    Log_WriteLine("Aborting...");
                }
                return;
            }
            
            SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            // Same rule shape as the directory rule, so subkeys below the key receive it too.
            RegistryAccessRule rule = new RegistryAccessRule(sid
                                                                , RegistryRights.FullControl
                                                                , InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit
                                                                , PropagationFlags.None
                                                                , AccessControlType.Allow);
            if (RegistrySecurityNeedsChange(rSec, rule))
            {
                if (bVerbose)
                {
                    Console.WriteLine("This changes security on a registry key.");
                    // RegistryKey.ToString gives the full name including the HKEY_LOCAL_MACHINE
                    // root, whereas sRegKey is relative to it.
                    Console.WriteLine("Registry key = " + objSubKey.ToString());
                    Show_RegistrySecurity(rSec);
                    Console.WriteLine("Changing security...");
                }

                if (bLog)
                {
                    Log_WriteLine("Security of registry key: " + objSubKey.ToString());
                    Log_RegistrySecurity(rSec);
                    Log_WriteLine("Changing security...");
                }

                // SetAccessControl writes the merged descriptor. Its failures are not caught here
                // and reach Main's catch.
                rSec.AddAccessRule(rule);
                objSubKey.SetAccessControl(rSec);


                if (bVerbose)
                {
                    Show_RegistrySecurity(rSec);
                }
                if (bLog)
                {
                    Log_WriteLine("new security settings:");
                    Log_RegistrySecurity(rSec);
                }
                // The key is closed on both branches once its security is settled.
                objSubKey.Close();
            }
            else
            {
                string sMsg = String.Format("The registry key <{0}> does not need a change in access rights.", sRegKey);
                if (bLog) Log_WriteLine(sMsg);
                if (bVerbose) Console.WriteLine(sMsg);
                objSubKey.Close();
            }
        }
        /// <summary>
        /// Handles help first, then the switches, then the targets. Switch names are looked up
        /// case-insensitively because CmdParams stores them lowercased.
        /// </summary>
        static void Main(string[] args)
        {
            // Default targets, used only when neither a key nor a directory switch is given.
            string sDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\ACA";
            string sRegKey = @"SOFTWARE\ACA";

            CmdParams Params = new CmdParams(args);

            bool bVerbose = false;
            bool bRegKey = false;
            bool bDir = false;
            bool bLog = false;

            // Help wins over every other switch and returns before anything is logged or changed.
            if ((Params["?"] != null)
             || (Params["h"] != null))
            {
                Console.Clear();
                Console.WriteLine("ACA Folder + Registry Security");
                Console.WriteLine("===============================================================================");
                Console.WriteLine("Run this program as an administrator! Only for x86 registry keys and folders.");
                Console.WriteLine("Set security info of registry key and folder to FullControl for BUILTIN\\Users");
                Console.WriteLine("");
                Console.WriteLine("Creates registry key if it does not exist.");
                Console.WriteLine("Creates folder if it does not exist.");
                Console.WriteLine("");
                Console.WriteLine("Default registry key:");
                Console.WriteLine(@"   HKEY_LOCAL_MACHINE\SOFTWARE\ACA or its equivalent WOW64 key.");
                Console.WriteLine("Default directories for this machine:");
                Console.WriteLine(@"   " + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\ACA, " + sDir);
                Console.WriteLine("");
                Console.WriteLine("ACAFRS [options]");
                Console.WriteLine("/H or /?" + "\t\t" + "Help");
                Console.WriteLine("/L or /Log" + "\t\t" + "Create logfile " + LOGFILE);
                Console.WriteLine("/V or /Verbose" + "\t\t" + "Show information");
                Console.WriteLine("/K: or /Key:\"<reg key>\"" + "\t" + "The registry key to give FullControl (only HKLM keys!)");
                Console.WriteLine("/D: or /Dir:\"<folder>\"" + "\t" + "The directory to give FullControl");
                Console.WriteLine(@"For the options" + "\t\t" + "/ or - are allowed.");
                Console.WriteLine("For values" + "\t\t" + ": or = are allowed.");
                Console.WriteLine("");
                return;
            }

            // Logging starts before the other switches are read, so the header records the raw
            // arguments whatever follows.
            if ((Params["Log"] != null)
             || (Params["L"] != null))
            {
                bLog = true;
                Log_Header(args);
            }
            
            if ((Params["Verbose"] != null)
             || (Params["V"] != null))
            {
                bVerbose = true;
                Console.Clear();
            }
            
            // If both the short and the long form are given, the long form is checked second and
            // overwrites the value. Only one key and one directory are handled per run; for
            // example, "/K:SOFTWARE\Foo" alone changes only that key.
            if (Params["K"] != null)
            { 
                sRegKey = Params["K"];
                bRegKey = true;
            
            };
            if (Params["Key"] != null) 
            {
                sRegKey = Params["Key"];
                bRegKey = true;
            };
            
            if (Params["D"] != null){
                sDir = Params["D"];
                bDir = true;
            };
            
            if (Params["Dir"] != null){
                sDir = Params["Dir"];
                bDir = true;
            };
            
            try
            {
                // When neither K: nor D: are defined the default Directory, the alternate Directory and the registry key are set to their defaults.
                if ((!bRegKey) && (!bDir))
                {
                    if (bLog) Log_WriteLine("Setting default registry key and default folders...");
                    
                    Set_RegistrySecurity(sRegKey, bVerbose, bLog);
                    Set_DirectorySecurity(sDir, bVerbose, bLog);
                    // The default branch also covers the ACA folder under Program Files. sDir is
                    // reassigned here, and because bRegKey and bDir stay false, the blocks below
                    // do nothing after it.
                    sDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\ACA";
                    Set_DirectorySecurity(sDir, bVerbose, bLog);
                }

                if (bRegKey)
                {
                    Set_RegistrySecurity(sRegKey, bVerbose, bLog);
                }
                if (bDir)
                {
                    Set_DirectorySecurity(sDir, bVerbose, bLog);
                }
                // The footer is written here only with /L and only when no exception escaped.
                if (bLog) Log_Footer();
            }
            catch (Exception ex)
            {
                string sMsg = String.Format("Error: {0}\r\n", ex.Message);
                Console.WriteLine(sMsg);
                Console.WriteLine("Use ACAFRS -h for help.");

                // Errors are always written to LOGFILE. Without /L no header exists yet, so one is
                // added to frame the entry.
                if (!bLog) Log_Header(args);
                Log_WriteLine(sMsg);
                Log_Footer();
            }
        }
    }
}
