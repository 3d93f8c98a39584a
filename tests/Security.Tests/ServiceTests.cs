using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ServiceClass;
using Xunit;

namespace Security.Tests
{
    public class ServiceTests
    {
        static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 600 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        static string Read(string file)
        {
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        static int Count(string text, string part)
        {
            return text.Split(new[] { part }, StringSplitOptions.None).Length - 1;
        }

        [Fact]
        public void DotnetServiceUnderMonoServiceRunsItsRoundsWithTheShareAndSavePathCheck()
        {
            using (var env = new SampleEnv())
            {
                foreach (string file in Directory.GetFiles(Path.Combine(SampleEnv.Repo, "install", "bin")))
                    File.Copy(file, env.InstallPath("bin", Path.GetFileName(file)));
                File.Copy(Path.Combine(SampleEnv.Repo, "stubs", "sample", "unc.cfg"), env.InstallPath("unc.cfg"));
                File.AppendAllText(env.SecureCfg, "ForceUserSavePath=true\n");
                string log = env.InstallPath("bin", "PMEDNService.log");
                string netLog = env.InstallPath("net.log");
                var start = new ProcessStartInfo("mono-service", string.Format("-d:{0} -l:{1} {0}/DotnetService.exe",
                    env.InstallPath("bin"), env.InstallPath("service.lock"))) { UseShellExecute = false };
                start.EnvironmentVariables["MONO_IOMAP"] = "all";
                start.EnvironmentVariables["NET_LOG"] = netLog;
                start.EnvironmentVariables["PATH"] = Path.Combine(SampleEnv.Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
                Process.Start(start).WaitForExit();
                try
                {
                    WaitFor(() => Read(log).Contains("Exit Code: 0"));
                    Assert.Contains("Checking for results every 50 minutes", Read(log));
                    Assert.Equal(SampleEnv.Plain("report.pit"), File.ReadAllText(env.InstallPath("reports_alice", "PM100.PIT")));
                    Assert.True(File.Exists(env.InstallPath("reports_bob", "PM200.HL7")));
                    // The user folders did not exist yet when the round checked them.
                    Assert.True(File.Exists(env.InstallPath("svf.deleteme")));
                    Assert.False(File.Exists(env.InstallPath("service_downloading")));
                    WaitFor(() => Count(Read(netLog), "\n") == 2);
                    Assert.Equal("net.exe [use] [\\fileserver] [/USER:clinic\\scanner] [s3cret pass]\nnet.exe [use] [/delete] [\\fileserver]\n", Read(netLog));

                    File.WriteAllText(env.InstallPath("DELETEME"), "");
                    WaitFor(() => Count(Read(log), "Exit Code: 0") == 2);
                    Assert.Contains("Forced: Launching Result Downloads", Read(log));
                    Assert.False(File.Exists(env.InstallPath("DELETEME")));
                    Assert.False(File.Exists(env.InstallPath("svf.deleteme")));
                }
                finally
                {
                    Process.Start("kill", File.ReadAllText(env.InstallPath("service.lock")).Trim()).WaitForExit();
                }
                WaitFor(() => Read(log).Contains("Service is being stopped"));
            }
        }

        [Fact]
        public void TheJavaClientPathSkipsOnceOnALockFileThenRestarts()
        {
            using (var env = new SampleEnv())
            {
                File.WriteAllText(env.SecureCfg, File.ReadAllText(env.SecureCfg).Replace("UseInternalDownloader=1", "UseInternalDownloader=0"));
                string lockfile = env.InstallPath("lockfile");
                string manual = env.InstallPath("DELETEME");
                File.WriteAllText(lockfile, "");
                string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PMEDNService.log");
                int before = Count(Read(log), "still running, automatically restarting it");

                var service = new CYMEVIA_DN_SERVICE();
                service.SetValues(Path.Combine(SampleEnv.Repo, "install", "bin", "SecureMailCLI.exe"), lockfile, env.SecureCfg, env.SequenceCfg, env.InstallPath("unc.cfg"),
                    env.InstallPath("svf.deleteme"), env.InstallPath("service.cfg"), true, manual, "");
                service.StartTimer();
                Assert.True(File.Exists(lockfile));
                Assert.Contains("already running, skipping download", Read(log));

                File.WriteAllText(manual, "");
                WaitFor(() => Count(Read(log), "still running, automatically restarting it") > before);
                Assert.False(File.Exists(lockfile));
            }
        }

        [Fact]
        public void KillCalteviaPassesOverAnUpdaterWithNoFileDescriptionAndDeletesTheLockFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string lockfile = Path.Combine(dir, "lockfile");
            File.WriteAllText(lockfile, "");
            File.Copy("/bin/sleep", Path.Combine(dir, "UpdateQtest"));
            var updater = Process.Start(new ProcessStartInfo(Path.Combine(dir, "UpdateQtest"), "30") { UseShellExecute = false });
            try
            {
                WaitFor(() => Process.GetProcessById(updater.Id).ProcessName == "UpdateQtest");
                Dotnet_Service.FindAndKill.KillCaltevia();
                Dotnet_Service.FindAndKill.KillCaltevia(lockfile);
                Assert.False(File.Exists(lockfile));
                Assert.False(updater.HasExited);
            }
            finally
            {
                updater.Kill();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void KillCalteviaTreeEndsTheProcessItIsGiven()
        {
            foreach (Action<string> kill in new Action<string>[] { FindAndKill.KillCalteviaTree, Dotnet_Service.FindAndKill.KillCalteviaTree })
            {
                var sleeper = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false });
                kill(sleeper.Id.ToString());
                Assert.True(sleeper.WaitForExit(5000));
            }
        }
    }
}
