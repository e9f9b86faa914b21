// Stand-in for Windows' store of access-control lists of folders and registry keys,
// which Mono does not have; compiled into the program only when it is not built on
// Windows. Directory, Registry and RegistryKey hand on to Mono's own classes; their
// GetAccessControl and SetAccessControl keep each object's descriptor as SDDL in the
// text file ACAFRS.acl beside the program, a line an object: the folder's full path
// or the key's Name, a tab, the SDDL. Drive C: is this machine's root.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;

namespace Garranix.Tools.ACAFRS
{
    partial class Program
    {
        static Program()
        {
            if (LOGFILE.StartsWith("C:", StringComparison.OrdinalIgnoreCase))
            {
                LOGFILE = LOGFILE.Substring(2);
            }
        }
    }

    static class AccessControlStore
    {
        private static string STOREFILE = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ACAFRS.acl");

        private static Dictionary<string, string> Load()
        {
            Dictionary<string, string> entries = new Dictionary<string, string>();
            if (File.Exists(STOREFILE))
            {
                foreach (string sLine in File.ReadAllLines(STOREFILE))
                {
                    int iTab = sLine.LastIndexOf('\t');
                    if (iTab > 0)
                    {
                        entries[sLine.Substring(0, iTab)] = sLine.Substring(iTab + 1);
                    }
                }
            }
            return entries;
        }

        public static T Get<T>(string sName) where T : ObjectSecurity, new()
        {
            T security = new T();
            string sSddl;
            if (Load().TryGetValue(sName, out sSddl))
            {
                security.SetSecurityDescriptorSddlForm(sSddl);
            }
            return security;
        }

        public static void Set(string sName, ObjectSecurity security)
        {
            Dictionary<string, string> entries = Load();
            entries[sName] = security.GetSecurityDescriptorSddlForm(AccessControlSections.Access);
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, string> entry in entries)
            {
                lines.Add(String.Format("{0}\t{1}", entry.Key, entry.Value));
            }
            File.WriteAllLines(STOREFILE, lines);
        }
    }

    static class Directory
    {
        public static bool Exists(string sPath)
        {
            return System.IO.Directory.Exists(sPath);
        }

        public static DirectoryInfo CreateDirectory(string sPath)
        {
            return System.IO.Directory.CreateDirectory(sPath);
        }

        public static DirectorySecurity GetAccessControl(string sPath)
        {
            return AccessControlStore.Get<DirectorySecurity>(Path.GetFullPath(sPath));
        }

        public static void SetAccessControl(string sPath, DirectorySecurity security)
        {
            AccessControlStore.Set(Path.GetFullPath(sPath), security);
        }
    }

    static class Registry
    {
        public static readonly RegistryKey LocalMachine = new RegistryKey(Microsoft.Win32.Registry.LocalMachine);
    }

    class RegistryKey
    {
        private Microsoft.Win32.RegistryKey Key;

        public RegistryKey(Microsoft.Win32.RegistryKey key)
        {
            Key = key;
        }

        public RegistryKey CreateSubKey(string sSubKey)
        {
            return new RegistryKey(Key.CreateSubKey(sSubKey));
        }

        public RegistrySecurity GetAccessControl()
        {
            return AccessControlStore.Get<RegistrySecurity>(Key.Name);
        }

        public void SetAccessControl(RegistrySecurity security)
        {
            AccessControlStore.Set(Key.Name, security);
        }

        public override string ToString()
        {
            return Key.ToString();
        }

        public void Close()
        {
            Key.Close();
        }
    }
}
