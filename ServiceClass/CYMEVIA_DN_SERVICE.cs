using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using Logger;
using SecureMailConfiguration;
using Updater;

namespace ServiceClass
{
    public class CYMEVIA_DN_SERVICE
    {
        private static System.Timers.Timer t = new System.Timers.Timer();
        private static System.Timers.Timer md = new System.Timers.Timer();
        private static Random _r = new Random();
        private string PATHTO_CYMEVIA_UPDATE_EXE_FILE;
        private string PATHTO_CYMEVIA_LOCKFILE_FILE;
        private string PATHTO_SERVICE_CONFIG_FILE;
        private string PATHTO_CYMEVIA_SECURE_CFG_FILE;
        private string PATHTO_CYMEVIA_SEQ_CFG_FILE;
        private string CYMEVIA_SERVICE_FAIL_FILE_PATH;
        private string PATHTO_CYMEVIA_INTERNAL_DOWNLOADER;
        private string CYMEVIA_REPORT_SENDER_FILE_PATH;
        private string PATHTO_OME_UNC_CFG_FILE;
        private string CYMEVIA_SERVICE_DOWNLOADING_FILE;
        private string CYMEVIA_RELOAD_CONFIG_FILE;
        private string LOG_FILE;
        private List<string> CYMEVIA_REPORT_SAVE_PATHS;
        private string CYMEVIA_MANUAL_DL_FILE;

        private Logger.Logger logger;

        private SettingsFile settingsFile;
        private SettingsFile uncSettingsFile;
        private SettingsFile serviceSettingsFile;

        private bool RunningAsService;
        private bool FailedToSaveReports;
        private bool LogEventReportPath = true;
        private bool FirstRun;
        private bool Debug;
        private bool Error;
        private int ErrorCount;
        private int TimerInt = 3000000;
        private Process PROCESS_CYMEVIA_UPDATE = new Process();
        private bool requiresInternalDll = false;
        

        public CYMEVIA_DN_SERVICE()
        {
            //Set Logger
            LOG_FILE = AppDomain.CurrentDomain.BaseDirectory + System.IO.Path.DirectorySeparatorChar + "PMEDNService.log";
            CYMEVIA_REPORT_SAVE_PATHS = new List<string>();
            logger = new Logger.Logger(LOG_FILE);
            
        }

        public void SetValues(string DownloadExe, string LockFilePath, string SecureCFG, string SequenceCFG, string UNCCfg, string WritePathFailFile, string ServiceConfigFile, bool IsService, string ManualDLFile, string args)
        {

            PATHTO_CYMEVIA_UPDATE_EXE_FILE = DownloadExe;
            PATHTO_CYMEVIA_LOCKFILE_FILE = LockFilePath;
            PATHTO_CYMEVIA_SECURE_CFG_FILE = SecureCFG;
            PATHTO_CYMEVIA_SEQ_CFG_FILE = SequenceCFG;
            PATHTO_OME_UNC_CFG_FILE = UNCCfg;
            CYMEVIA_SERVICE_FAIL_FILE_PATH = WritePathFailFile;
            PATHTO_SERVICE_CONFIG_FILE = ServiceConfigFile;
            RunningAsService = IsService;
            
            PROCESS_CYMEVIA_UPDATE.StartInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "..\\jre\\bin\\javaw.exe";
            PROCESS_CYMEVIA_UPDATE.StartInfo.Arguments = "-Xms256m -Xmx256m -cp .\\lib\\* com.galvalor.secure.SecureMailFrame";
            PROCESS_CYMEVIA_UPDATE.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory + "..\\";
            PATHTO_CYMEVIA_INTERNAL_DOWNLOADER = AppDomain.CurrentDomain.BaseDirectory + System.IO.Path.DirectorySeparatorChar + "InternalDownloader.exe";
            ProcessStartInfo pmi = new ProcessStartInfo();
            pmi.WindowStyle = ProcessWindowStyle.Hidden;
            pmi.CreateNoWindow = true;
            pmi.UseShellExecute = false;
            // Path.Combine adds the separator that Mono's mono-service host leaves off BaseDirectory.
            pmi.FileName = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\jre\\bin\\javaw.exe");
            pmi.Arguments = "-Xms256m -Xmx256m -cp .\\lib\\* com.galvalor.secure.SecureMailFrame";
            pmi.WorkingDirectory = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\");
            PROCESS_CYMEVIA_UPDATE.StartInfo = pmi;
            CYMEVIA_REPORT_SENDER_FILE_PATH = AppDomain.CurrentDomain.BaseDirectory + System.IO.Path.DirectorySeparatorChar + "../caltevia.ssf";
            CYMEVIA_SERVICE_DOWNLOADING_FILE = AppDomain.CurrentDomain.BaseDirectory + System.IO.Path.DirectorySeparatorChar + "../service_downloading";
            CYMEVIA_RELOAD_CONFIG_FILE = AppDomain.CurrentDomain.BaseDirectory + System.IO.Path.DirectorySeparatorChar + "../reload";
            CYMEVIA_MANUAL_DL_FILE = ManualDLFile;
            settingsFile = new SettingsFile(SecureCFG);
            serviceSettingsFile = new SettingsFile(ServiceConfigFile);
            uncSettingsFile = new SettingsFile(UNCCfg);
        }

        public void LogEvent(string message)
        {
            LogEvent(message, EventLogEntryType.Information);
        }

        public void LogEvent(string Message, EventLogEntryType type)
        {
            logger.LogEvent(Message);
        }

        private bool CanWriteToDir(string directory, bool logEvent = true)
        {

            // The name ends in the current millisecond (0 to 999) and is joined to the directory
            // with a forward slash, so the directory must not end in a separator.
            string uniqueTestName = "/savecheck" + System.DateTime.Now.Millisecond.ToString();
            try
            {
                System.IO.File.Create(directory + uniqueTestName).Close();
            }
            catch (Exception ex)
            {
                LogEvent(ex.ToString());
                return false;
            }

            try
            {
                System.IO.File.Delete(directory + uniqueTestName);
            }
            catch (Exception ex)
            {
                LogEvent(ex.ToString(), EventLogEntryType.Error);
            }
            return true;
        }

        private void CheckSavePath(bool logEvent = true)
        {
            // When ForceUserSavePath is set, only <SavePath>_<username> is checked for each user, the
            // folders SecureMailSession writes to; otherwise every setting whose key starts with
            // SavePath is checked as a full path.
            bool forceUserSave = settingsFile.ShouldForceUserSavePath();
            FailedToSaveReports = false;

            //Remove Failure File if it exists
            if (File.Exists(CYMEVIA_SERVICE_FAIL_FILE_PATH))
            {
                try
                {
                    File.Delete(CYMEVIA_SERVICE_FAIL_FILE_PATH);
                }
                catch
                {
                    LogEvent("couldnt delete " + CYMEVIA_SERVICE_FAIL_FILE_PATH, EventLogEntryType.Information);
                }
            }

            if (forceUserSave)
            {

                string multiUserStringRaw = (string)settingsFile["MultipleUsers"];
                string username = (string)settingsFile["Username"];
                string savePathBase = (string)settingsFile["SavePath"];

                if (!CanWriteToDir(savePathBase + "_" + username))
                {
                    FailedToSaveReports = true;
                }

                // A MultipleUsers value of "0" or null means there is a single user.
                if (multiUserStringRaw != null && multiUserStringRaw != "0")
                {
                    var multiUserList = new MultiUserParser(multiUserStringRaw);
                    foreach (Hashtable hash in multiUserList)
                    {
                        if (!CanWriteToDir(savePathBase + "_" + (string)hash["username"]))
                        {
                            FailedToSaveReports = true;
                        }
                    }
                }
            }
            else
            {
                foreach (DictionaryEntry de in settingsFile)
                {
                    string value = de.Value.ToString();
                    if (de.Key.ToString().StartsWith("SavePath"))
                    {
                        if (logEvent)
                        {
                            LogEvent(string.Format("Found save path: {0} under {1}", value, de.Key), EventLogEntryType.Information);
                        }
                        if (!CanWriteToDir(value, logEvent))
                        {
                            FailedToSaveReports = true;
                        }
                    }
                }
            }

            if (FailedToSaveReports)
            {
                try
                {
                    if (File.Exists(CYMEVIA_SERVICE_FAIL_FILE_PATH))
                    {
                        try
                        {
                            File.Delete(CYMEVIA_SERVICE_FAIL_FILE_PATH);
                        }
                        catch
                        {

                        }
                    }
                    // The fail file signals that at least one report folder could not be written
                    // to; it is removed at the start of every check.
                    System.IO.File.Create(CYMEVIA_SERVICE_FAIL_FILE_PATH).Close();
                }
                catch (Exception ex)
                {
                    LogEvent(ex.ToString(), EventLogEntryType.Error);
                }
            }
        }

        private void ReloadConfig()
        {
            try
            {
                serviceSettingsFile.Load();
                string interval = (string)serviceSettingsFile["DownloadInterval"];
                if (interval == null)
                {
                    interval = "3000000";
                }
                TimerInt = Convert.ToInt32(interval);
                // TimerInt / 1000 / 60 is integer division, so the minutes are truncated before
                // the cast and Math.Round has nothing left to round; 3000000 ms gives 50, 3599999
                // ms gives 59.
                double dur = Math.Round((double)(TimerInt / 1000 / 60), 0);

                LogEvent(string.Format("Checking for results every {0} minutes", dur), EventLogEntryType.Information);
            }
            catch
            {
                TimerInt = 3000000;
                LogEvent("Checking for results every 50 minutes", EventLogEntryType.Information);
            }
            // The stop and restart puts the new interval into effect immediately and begins a full
            // period from now, so a reload also pushes the next scheduled download back.
            t.Stop();
            t.Interval = TimerInt;
            t.Start();

        }

        public void StartTimer()
        {
            // CYMEVIA v4 defaults to syncing every 50 minutes

            try
            {
                serviceSettingsFile.Load();
                string interval = (string)serviceSettingsFile["DownloadInterval"];
                if (interval == null)
                {
                    interval = "3000000";
                }
                TimerInt = Convert.ToInt32(interval);
                double dur = Math.Round((double)(TimerInt / 1000 / 60), 0);

                LogEvent(string.Format("Checking for results every {0} minutes", dur), EventLogEntryType.Information);
            }
            catch (UnstoredSettingException ex)
            {
                LogEvent(ex.ToString(), EventLogEntryType.Error);
                TimerInt = 3000000;
                LogEvent("Checking for results every 50 minutes", EventLogEntryType.Information);
            }
            catch
            {
                TimerInt = 3000000;
                LogEvent("Checking for results every 50 minutes", EventLogEntryType.Information);
            }
            // Any configured interval under one minute is raised to 60001 ms, so the exact-60000
            // branch below is reached only when 60000 itself is configured.
            if (TimerInt < 60000)
            {
                TimerInt = 60001;
            }

            if (TimerInt == 60000)
            {
                t.Interval = TimerInt;
            }
            else
            {
                // Adds up to 20 minutes (0 to 1199999 ms) of random delay to the first scheduled
                // run only; the tick handler resets the interval to TimerInt without it.
                t.Interval = TimerInt + _r.Next(1200000);
            }
            t.Enabled = true;
            // Hook up the Elapsed event for the timer. 
            t.Elapsed += new ElapsedEventHandler(tmrSchfile_Tick);

            // Polls every 10 seconds for the reload and manual-download trigger files.
            md.Interval = 10000;
            md.Enabled = true;
            md.Elapsed += new ElapsedEventHandler(tmrManualDLCheck);

            try
            {
                settingsFile.Load();
            }
            catch
            {

            }

            // Runs and logs the save path check once at startup; the per-download check passes
            // false to keep the log quiet.
            CheckSavePath();

            // The first download runs synchronously here, so StartTimer does not return until it
            // finishes, while the timers may already fire on pool threads.
            DownloadReports();
        }

        private void RunLegacyJavaDownload()
        {
            LogEvent("Using Java Downloader", EventLogEntryType.Information);
            //Run Java Program
            if (File.Exists(PATHTO_CYMEVIA_UPDATE_EXE_FILE))
            {
                if (File.Exists(PATHTO_CYMEVIA_LOCKFILE_FILE))
                {
                    // The first time the lock file is seen, the run is skipped and counted; on the
                    // next consecutive sighting the client is treated as stuck, killed and
                    // restarted.
                    if (ErrorCount > 0)
                    {
                        File.Delete(PATHTO_CYMEVIA_LOCKFILE_FILE);
                        LogEvent("Warning: SecureMail Client still running, automatically restarting it", EventLogEntryType.Warning);
                        try
                        {
                            FindAndKill.KillCaltevia();
                        }
                        catch (Exception ex)
                        {
                            LogEvent(ex.ToString(), EventLogEntryType.Error);
                        }
                        PROCESS_CYMEVIA_UPDATE.Start();

                        // ErrorCount is reset only on this restart path, not after a normal
                        // launch.
                        ErrorCount = 0;

                    }
                    else
                    {
                        ErrorCount++;
                        LogEvent("Warning: SecureMail Client already running, skipping download", EventLogEntryType.Warning);
                    }
                }
                else
                {
                    //Kill off *.exe 
                    try
                    {
                        FindAndKill.KillCaltevia();
                    }
                    catch (Exception ex)
                    {
                        LogEvent(ex.ToString(), EventLogEntryType.Error);
                    }

                    PROCESS_CYMEVIA_UPDATE.Start();
                    LogEvent("Launching Result Downloads", EventLogEntryType.Information);
                }
            }
            else
            {
                LogEvent("Critical Error: Unable to find: " + PATHTO_CYMEVIA_UPDATE_EXE_FILE + " Please Reinstall the Program", EventLogEntryType.Error);
            }

        }

        /// <summary>
        /// Wraps a value in double quotes for a Windows command line: backslashes before a quote
        /// are doubled and the quote escaped, and trailing backslashes are doubled so they cannot
        /// escape the closing quote. For example a\"b becomes "a\\\"b".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            string escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }

        private void ConnectToUNC()
        {
            try
            {
                uncSettingsFile.Load();
            }
            catch (Exception ex2)
            {

            }

            try
            {
                string UncUser = (string)uncSettingsFile[Constants.UNC_USER_KEY];
                string UncPass = (string)uncSettingsFile[Constants.UNC_PASS_KEY];
                string UncServer = (string)uncSettingsFile[Constants.UNC_SERVER_KEY];


                if (UncServer != null && UncUser != null && UncPass != null)
                {
                    // The stored UNC values are passed through ProxyConfig.Scrambler with false
                    // before use, and only when all three keys are present.
                    UncUser = ProxyConfig.Scrambler(UncUser, false);
                    UncPass = ProxyConfig.Scrambler(UncPass, false);
                    UncServer = ProxyConfig.Scrambler(UncServer, false);

                    Process cmdline = new Process();
                    ProcessStartInfo sc = new ProcessStartInfo();
                    sc.WindowStyle = ProcessWindowStyle.Hidden;
                    sc.FileName = "net.exe";
                    sc.Arguments = "use " + QuoteArgument("\\\\" + UncServer) + " /USER:" + QuoteArgument(UncUser) + " " + QuoteArgument(UncPass);
                    cmdline.StartInfo = sc;
                    cmdline.Start();
                    // Blocks until net use ends, so the share is mapped before the save path check
                    // and the download that follow.
                    cmdline.WaitForExit();
                }
            }
            catch (Exception ex)
            {

            }
        }

        private void DisconnectUNC()
        {
            string UncUser = (string)uncSettingsFile[Constants.UNC_USER_KEY];
            string UncPass = (string)uncSettingsFile[Constants.UNC_PASS_KEY];
            string UncServer = (string)uncSettingsFile[Constants.UNC_SERVER_KEY];
            try
            {
                if (UncServer != null && UncUser != null && UncPass != null)
                {
                    // Only the server name is needed to remove the mapping; the user and password
                    // are read only so that removal runs under the same all-three-present
                    // condition as the connect.
                    UncServer = ProxyConfig.Scrambler(UncServer, false);

                    Process cmdline = new Process();
                    ProcessStartInfo sc = new ProcessStartInfo();
                    sc.WindowStyle = ProcessWindowStyle.Hidden;
                    sc.FileName = "net.exe";
                    sc.Arguments = "use /delete " + QuoteArgument("\\\\" + UncServer);
                    cmdline.StartInfo = sc;
                    cmdline.Start();
                    cmdline.WaitForExit();
                }
            }
            catch (Exception ex)
            {

            }
        }

        private void InternalDownloader()
        {
            Process internalDownload = new Process();
            ProcessStartInfo downloader_info = new ProcessStartInfo();
            downloader_info.WindowStyle = ProcessWindowStyle.Hidden;
            downloader_info.CreateNoWindow = true;
            downloader_info.UseShellExecute = false;
            downloader_info.FileName = PATHTO_CYMEVIA_INTERNAL_DOWNLOADER;
            internalDownload.StartInfo = downloader_info;
            internalDownload.Start();
            internalDownload.WaitForExit();
            LogEvent(string.Format("Exit Code: {0}", internalDownload.ExitCode));
        }

        private void CheckForUpdates()
        {
            UpdateChecker updater = new UpdateChecker(PATHTO_CYMEVIA_SECURE_CFG_FILE);
            // Waits at most 60 seconds; if the update task runs longer, the download carries on
            // while the task is still running.
            updater.CheckForUpdates().Wait(60000);
        }

        private void DownloadReports(bool sleep = false)
        {
            try
            {
                settingsFile.Load();
            }
            catch (Exception ex)
            {
                LogEvent(ex.ToString(), EventLogEntryType.Error);
            }

            

            LogEvent("Checking for Updates");

            try
            {
                CheckForUpdates();
            }
            catch (Exception ex)
            {
                LogEvent("Checking for Updates Failed with exception");
                LogEvent(ex.ToString());
            }

            LogEvent("Checking for Updates Completed");



            ConnectToUNC();
            CheckSavePath(false);
            try
            {
                // Creates an empty marker file while a download is running; the finally block
                // removes it even when the download throws.
                using (var writer = new StreamWriter(CYMEVIA_SERVICE_DOWNLOADING_FILE)) {
                    writer.Write("");
                };
                if (!settingsFile.ShouldUseInternalDownloader())
                    {
                        RunLegacyJavaDownload();
                        // The return leaves after the finally block runs, so DisconnectUNC is
                        // skipped on the Java path, which starts the client and does not wait for
                        // it.
                        return;
                    }
                    else
                    {
                        LogEvent("Using Internal Downloader");
                        InternalDownloader();
                    }
                
            }
            catch (Exception ex)
            {
                LogEvent("Critical Error: " + ex.ToString(), EventLogEntryType.Error);
            }
            finally
            {
                if (File.Exists(CYMEVIA_SERVICE_DOWNLOADING_FILE))
                {
                    if (sleep)
                    {
                        // On a manual run the marker stays for 3 more seconds before deletion.
                        System.Threading.Thread.Sleep(3000);
                    }
                    File.Delete(CYMEVIA_SERVICE_DOWNLOADING_FILE);
                }
            }
            DisconnectUNC();
        }

        private void tmrManualDLCheck(object sender, EventArgs e)
        {
            // Each trigger file is deleted before it is acted on, so one file leads to exactly one
            // reload or download.
            if (File.Exists(CYMEVIA_RELOAD_CONFIG_FILE))
            {
                System.IO.File.Delete(CYMEVIA_RELOAD_CONFIG_FILE);
                LogEvent("Reloading Configuration");
                ReloadConfig();
            }

            if (!Error)
            {
                //reports check
                if (System.IO.File.Exists(CYMEVIA_MANUAL_DL_FILE))
                {
                    System.IO.File.Delete(CYMEVIA_MANUAL_DL_FILE);
                    LogEvent("Forced: Launching Result Downloads", EventLogEntryType.Information);
                    DownloadReports(true);
                }
            }
        }


        private void tmrSchfile_Tick(object sender, EventArgs e)
        {
            // Sets the interval back to TimerInt, which drops the random offset from the first
            // run.
            t.Interval = TimerInt;
            DownloadReports();
        }


    }
}
