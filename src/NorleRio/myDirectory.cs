/*
 * Wraps the static directory calls so that any exception is swallowed and a default comes back:
 * false for Exists, an empty array for GetFiles, null for Create. Callers must check those
 * defaults instead of catching errors. MakeWriteableDir builds on Create and addASPNet. It grants
 * Modify, inherited by files and subfolders, to two web-server accounts on an existing or new
 * folder. A new folder also gets full control for Administrators.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace NorleRio
{
    public static class myDirectory
    {
        public static bool Exists(string DirectoryName)
        {
            bool rtn = false;
            try
            {
                rtn = Directory.Exists(DirectoryName);
            }
            catch (Exception)
            {
            }
            return rtn;
        }
        public static void Delete(string DirectoryName)
        {
            try
            {
                Directory.Delete(DirectoryName);
            }
            catch (Exception)
            {
            }
        }

        public static string[] GetFiles(string path)
        {
            // Starts as an empty array, so a missing or unreadable folder looks the same as an
            // empty one.
            string[] rtn = new string[0];
            try
            {
                rtn = Directory.GetFiles(path);
            }
            catch (Exception)
            {
            }
            return rtn;
        }
        public static string[] GetFiles(string path, string searchPattern)
        {
            string[] rtn = new string[0];
            try
            {
                rtn = Directory.GetFiles(path, searchPattern);
            }
            catch (Exception)
            {
            }
            return rtn;
        }

        public static DirectoryInfo Create(string DirectoryName)
        {
            // Null means the folder could not be created; no reason is reported.
            DirectoryInfo di = null;
            try
            {
                di = Directory.CreateDirectory(DirectoryName);
            }
            catch (Exception)
            {
            }
            return di;
        }
        public static DirectoryInfo Create(string DirectoryName, DirectorySecurity di)
        {
            DirectoryInfo rtn = null;
            try
            {
                rtn = Directory.CreateDirectory(DirectoryName, di);
            }
            catch (Exception)
            {
            }
            return rtn;
        }
        public static DirectoryInfo CreateDirectory(string DirectoryName, DirectorySecurity di)
        { return Create(DirectoryName, di); }
        public static DirectoryInfo CreateDirectory(string DirectoryName)
        { return Create(DirectoryName); }

        /// <summary>
        /// Each rule sits in its own try, so an account that cannot be resolved on this machine
        /// does not stop the other rule from being added. The same object comes back, changed in
        /// place.
        /// </summary>
        private static DirectorySecurity addASPNet(DirectorySecurity ds)
        {
            FileSystemRights fs = FileSystemRights.Modify;
            try
            {
                // The account name is built from the machine name, so it differs on each host.
                ds.AddAccessRule(new FileSystemAccessRule("iusr_" + Environment.MachineName, fs,
                InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                PropagationFlags.None, AccessControlType.Allow));
            }
            catch (Exception)
            {
            }
            try
            {
                ds.AddAccessRule(new FileSystemAccessRule("iis_wpg", fs,
                InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                PropagationFlags.None, AccessControlType.Allow));
            }
            catch (Exception)
            {
            }
            return ds;
        }
        public static void addASPNet(string DirectoryName)
        {
            // Reading the current access list is outside any try, so a missing folder or denied
            // read throws to the caller.
            DirectorySecurity ds = Directory.GetAccessControl(DirectoryName);
            ds = addASPNet(ds);
            try
            {
                Directory.SetAccessControl(DirectoryName, ds);
            }
            catch (Exception)
            {
            }
        }
        public static DirectoryInfo MakeWriteableDir(string DirectoryName)
        {
            DirectoryInfo rtn;
            // The existence check swallows errors, so a folder that cannot be queried is treated
            // as absent and creation is tried.
            if (!myDirectory.Exists(DirectoryName))
            {
                DirectorySecurity ds = new DirectorySecurity();
                try
                {
                    ds.AddAccessRule(new FileSystemAccessRule("Administrators",
                            FileSystemRights.FullControl,
                            InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                            PropagationFlags.None, AccessControlType.Allow));
                }
                catch (Exception)
                {
                }

                // Returns null if creation fails, so callers must test the result before use.
                rtn = myDirectory.CreateDirectory(DirectoryName, addASPNet(ds));
            }
            else
            {
                // Adds the web-server rules to the existing access list instead of replacing it;
                // existing entries stay.
                addASPNet(DirectoryName);
                rtn = new DirectoryInfo(DirectoryName);
            }
            return rtn;
        }
    }
}
