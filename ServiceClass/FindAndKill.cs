using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.CompilerServices;

namespace ServiceClass
{
    public static class MyExtensions
    {
        /// <summary>
        /// Returns 0 when the WMI lookup fails, for example after the process has exited.
        /// </summary>
        public static int GetParentProcessId(this Process p)
        {
            int ppid = 0;
            try
            {
                ManagementObject mo = new ManagementObject("win32_process.handle='" + p.Id.ToString() + "'");
                mo.Get();
                ppid = Convert.ToInt32(mo["ParentProcessId"]);
            }
            catch
            {
                ppid = 0;
            }
            return ppid;
        }
    }

    class FindAndKill
    {

        public static void KillCaltevia()
        {
            KillCaltevia(null);
        }

        public static void KillCaltevia(string lockfile)
        {
            foreach (Process thisproc in Process.GetProcesses())
            {
                try
                {
                    // A process with no readable main module throws here and is skipped by the
                    // catch, so protected or 64-bit processes are passed over.
                    if (thisproc.ProcessName.StartsWith("UpdateQ") && FileVersionInfo.GetVersionInfo(thisproc.MainModule.FileName).FileDescription.Contains("LaunchAnywhere"))
                    {
                        KillCalteviaTree(thisproc.Id.ToString());
                    }


                    if (thisproc.ProcessName.StartsWith("Update") && FileVersionInfo.GetVersionInfo(thisproc.MainModule.FileName).FileDescription.Contains("LaunchAnywhere"))
                    {
                        KillCalteviaTree(thisproc.Id.ToString());
                    }
                    if (thisproc.ProcessName.StartsWith("Wizard") && FileVersionInfo.GetVersionInfo(thisproc.MainModule.FileName).FileDescription.Contains("LaunchAnywhere"))
                    {
                        KillCalteviaTree(thisproc.Id.ToString());
                    }
                    if (thisproc.ProcessName.StartsWith("SecureMailUpdated") && FileVersionInfo.GetVersionInfo(thisproc.MainModule.FileName).FileDescription.Contains("LaunchAnywhere"))
                    {
                        KillCalteviaTree(thisproc.Id.ToString());
                    }
                    if (thisproc.ProcessName.StartsWith("SecureMail"))
                    {
                        string desc = FileVersionInfo.GetVersionInfo(thisproc.MainModule.FileName).FileDescription;
                        if (desc.Contains("LaunchAnywhere") || desc.Contains("Pro Medicus"))
                        {
                            KillCalteviaTree(thisproc.Id.ToString());
                        }
                    }
                    if (thisproc.ProcessName.StartsWith("Config") && FileVersionInfo.GetVersionInfo(thisproc.MainModule.FileName).FileDescription.Contains("Pro Medicus"))
                    {
                        KillCalteviaTree(thisproc.Id.ToString());
                    }
                }
                catch
                {

                }
            }
            try
            {
                // File.Delete throws on null, so the no-argument overload never deletes anything;
                // the catch swallows the error.
                File.Delete(lockfile);
            }
            catch
            {

            }
        }

        /// <summary>
        /// The argument is a process id in decimal text. GetProcessById throws if that process is
        /// gone, and the caller's catch absorbs it.
        /// </summary>
        public static void KillCalteviaTree(string processId)
        {
            Process process = Process.GetProcessById(int.Parse(processId));
            if (process != null)
            {
                List<Process> list = new List<Process>();
                GetProcessAndChildren(Process.GetProcesses(), process, list, 1);
                foreach (Process proc in list)
                {
                    try
                    {
                        proc.Kill();
                    }
                    catch
                    {
                        continue;
                    }
                }
            }
        }
        /// <summary>
        /// Depth first: java children are added before their parent, so the kill order goes from
        /// the leaves to the root. Only child processes named java are followed.
        /// </summary>
        private static void GetProcessAndChildren(Process[] plist, Process parent, List<Process> output, int indent)
        {
            foreach (Process proc in plist)
            {
                if (proc.ProcessName.StartsWith("java") && proc.GetParentProcessId() == parent.Id)
                {
                    GetProcessAndChildren(plist, proc, output, indent + 1);
                }
            }

            output.Add(parent);
        }
    }
}
