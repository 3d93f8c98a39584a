/*
 * Ends stray processes by scanning a snapshot of running processes and picking those whose name
 * starts with one of several prefixes and whose executable's file description contains
 * "LaunchAnywhere". Each match is killed together with all its descendants. KillCalteviaTree turns
 * a process id into a list through GetProcessAndChildren, which walks parent ids over one process
 * snapshot, and then kills that list in order. The overload taking a lockfile path also tries to
 * delete that file and ignores any failure; the overload without it does the same scan and only
 * kills.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using ServiceClass;

namespace Dotnet_Service
{
    class FindAndKill
    {
        /// <summary>
        /// Finds, determines and kills instances of caltevia. Required for auto download
        /// As CYMEVIA anoyingly leaves instances of the app running when it hasnt closed properly.
        /// </summary>
        /// <param name="lockfile">Caltevia download lockfile path. Deletes on completion.</param>
        public static void KillCaltevia(string lockfile)
        {
            // Taken once, so processes started after this call are not checked by this loop.
            Process[] processes = Process.GetProcesses();
            foreach (Process proc in processes)
            {
                // A process must pass both the name prefix and the description check; one with no
                // description passes none. A name starting with "UpdateQ" or "SecureMailUpdated"
                // is checked once, not again under "Update" or "SecureMail", so a process killed
                // by the first check is not read again.
                if (proc.ProcessName.StartsWith("UpdateQ"))
                {
                    // FileDescription can be null; the ?. then yields null, and the == true
                    // comparison turns that into false instead of throwing.
                    if (FileVersionInfo.GetVersionInfo(proc.MainModule.FileName).FileDescription?.Contains("LaunchAnywhere") == true)
                    {
                        // The id is sent as a string and parsed back to an int inside
                        // KillCalteviaTree.
                        KillCalteviaTree(proc.Id.ToString());
                    }
                }
                else if (proc.ProcessName.StartsWith("Update"))
                {
                    if (FileVersionInfo.GetVersionInfo(proc.MainModule.FileName).FileDescription?.Contains("LaunchAnywhere") == true)
                    {
                        KillCalteviaTree(proc.Id.ToString());
                    }
                }
                // This test runs whatever the Update branches decided, so every process name is
                // checked against all three prefix groups.
                if (proc.ProcessName.StartsWith("Wizard"))
                {
                    if (FileVersionInfo.GetVersionInfo(proc.MainModule.FileName).FileDescription?.Contains("LaunchAnywhere") == true)
                    {
                        KillCalteviaTree(proc.Id.ToString());
                    }
                }
                if (proc.ProcessName.StartsWith("SecureMailUpdated"))
                {
                    if (FileVersionInfo.GetVersionInfo(proc.MainModule.FileName).FileDescription?.Contains("LaunchAnywhere") == true)
                    {
                        KillCalteviaTree(proc.Id.ToString());
                    }
                }
                else if (proc.ProcessName.StartsWith("SecureMail"))
                {
                    if (FileVersionInfo.GetVersionInfo(proc.MainModule.FileName).FileDescription?.Contains("LaunchAnywhere") == true)
                    {
                        KillCalteviaTree(proc.Id.ToString());
                    }
                }
                // Sits inside the foreach, so the delete is tried once per scanned process;
                // File.Delete does not throw when the file is already gone, and any other
                // exception is swallowed so the scan carries on.
                try
                {
                    File.Delete(lockfile);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Determines Process children and kills tree
        /// </summary>
        /// <param name="processId">String, process ID</param>
        public static void KillCalteviaTree(string processId)
        {
            // Int32.Parse throws on a non-numeric string and GetProcessById throws when no process
            // has that id, for example one that exited after the caller's scan; neither is caught
            // here.
            Process parentProcess = Process.GetProcessById(Int32.Parse(processId));

            if (parentProcess != null)
            {
                List<Process> processList = new List<Process>();
                // Uses a fresh snapshot, separate from the caller's. The list comes back children
                // first: for parent 100 with child 200, whose own child is 300, it holds 300, 200,
                // 100, so the root is killed last.
                GetProcessAndChildren(Process.GetProcesses(), parentProcess, processList, 1);
                foreach (var process in processList)
                {
                    try
                    {
                        // Failures such as an already exited process or denied access are ignored,
                        // so the rest of the list is still killed.
                        process.Kill();
                    }
                    catch
                    {
                    }
                }
            }
        }
        /// <summary>
        /// Same selection and tree kill as the overload above, but there is no lockfile to delete.
        /// </summary>
        public static void KillCaltevia()
        {
            Process[] processes = Process.GetProcesses();
            foreach (Process proc in processes)
            {
                if (proc.ProcessName.StartsWith("UpdateQ"))
                {
                    if (FileVersionInfo.GetVersionInfo(proc.MainModule.FileName).FileDescription?.Contains("LaunchAnywhere") == true)
                    {
                        KillCalteviaTree(proc.Id.ToString());
                    }
                }
                else if (proc.ProcessName.StartsWith("Update"))
                {
                    if (FileVersionInfo.GetVersionInfo(proc.MainModule.FileName).FileDescription?.Contains("LaunchAnywhere") == true)
                    {
                        KillCalteviaTree(proc.Id.ToString());
                    }
                }
                if (proc.ProcessName.StartsWith("Wizard"))
                {
                    if (FileVersionInfo.GetVersionInfo(proc.MainModule.FileName).FileDescription?.Contains("LaunchAnywhere") == true)
                    {
                        KillCalteviaTree(proc.Id.ToString());
                    }
                }
                if (proc.ProcessName.StartsWith("SecureMailUpdated"))
                {
                    if (FileVersionInfo.GetVersionInfo(proc.MainModule.FileName).FileDescription?.Contains("LaunchAnywhere") == true)
                    {
                        KillCalteviaTree(proc.Id.ToString());
                    }
                }
                else if (proc.ProcessName.StartsWith("SecureMail"))
                {
                    if (FileVersionInfo.GetVersionInfo(proc.MainModule.FileName).FileDescription?.Contains("LaunchAnywhere") == true)
                    {
                        KillCalteviaTree(proc.Id.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first: recurses into every process in plist whose parent id equals parent.Id, and
        /// only then appends parent itself, so each process lands after all of its descendants; the
        /// same plist snapshot is used at every level.
        /// </summary>
        static void GetProcessAndChildren(Process[] plist, Process parent, List<Process> output, int indent)
        {
            foreach (Process proc in plist)
            {
                if (proc.GetParentProcessId() == parent.Id)
                {
                    GetProcessAndChildren(plist, proc, output, indent + 1);
                }
            }
            output.Add(parent);
        }
    }

}
