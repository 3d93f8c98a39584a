/*
 * Windows service that, on start, builds a set of file paths from the application base folder and
 * passes them, with the first command-line argument, to a CYMEVIA_DN_SERVICE instance before
 * starting its timer. That instance is created in the constructor, so OnStart, its error handler
 * and OnStop all log through the same object. SetValues has to run before StartTimer. Stopping
 * only writes a log entry.
 */
using System;
using System.ServiceProcess;
using ServiceClass;

namespace Dotnet_Service
{
    /// <summary>
    /// Galvalor Auto Scheduler DotNet Service class
    /// </summary>
    partial class schedule : ServiceBase
    {
        #region Declarations
        private string PATHTO_CYMEVIA_LOCKFILE_FILE;
        private string PATHTO_CYMEVIA_UPDATE_EXE_FILE;
        private string PATHTO_SERVICE_CONFIG_FILE;
        private string PATHTO_CYMEVIA_SEQ_CFG_FILE;
        private string PATHTO_CYMEVIA_UNC_CFG_FILE;
        private string PATHTO_CYMEVIA_SECURE_CFG_FILE;
        private string CYMEVIA_SERVICE_FAIL_FILE_PATH;
        private string CYMEVIA_MANUAL_DL;
        /// <summary>
        /// Holds Main's first command-line argument, or an empty string; OnStart's own args
        /// parameter is not used.
        /// </summary>
        private string Arguments;
        CYMEVIA_DN_SERVICE service;
        #endregion

        public schedule(string args)
        {
            InitializeComponent();
            this.Arguments = args;
            service = new CYMEVIA_DN_SERVICE();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // String Paths
                PATHTO_CYMEVIA_UPDATE_EXE_FILE = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"SecureMailCLI.exe");
                // Path.Combine adds the separator that Mono's mono-service host leaves off
                // BaseDirectory, so "..\" points one folder up. For example, C:\App\bin\ gives
                // C:\App\bin\..\lockfile, that is C:\App\lockfile. The tool path above stays in
                // BaseDirectory itself.
                PATHTO_CYMEVIA_LOCKFILE_FILE = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\" + @"lockfile");
                // The remaining config and marker files sit in the same parent folder as the
                // lockfile.
                PATHTO_SERVICE_CONFIG_FILE = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\" + @"service.cfg");
                PATHTO_CYMEVIA_SECURE_CFG_FILE = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\" + @"secure.cfg");
                CYMEVIA_SERVICE_FAIL_FILE_PATH = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\" + @"svf.deleteme");
                PATHTO_CYMEVIA_SEQ_CFG_FILE = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\" + @"sequence.cfg");
                PATHTO_CYMEVIA_UNC_CFG_FILE = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\" + @"unc.cfg");
                CYMEVIA_MANUAL_DL = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\" + @"DELETEME");

                // Arguments are positional and all but one are strings: lockfile second,
                // service.cfg seventh, Arguments last. Swapping two paths still compiles but hands
                // the wrong files over.
                service.SetValues(PATHTO_CYMEVIA_UPDATE_EXE_FILE, 
                    PATHTO_CYMEVIA_LOCKFILE_FILE, 
                    PATHTO_CYMEVIA_SECURE_CFG_FILE,
                    PATHTO_CYMEVIA_SEQ_CFG_FILE,
                    PATHTO_CYMEVIA_UNC_CFG_FILE, 
                    CYMEVIA_SERVICE_FAIL_FILE_PATH, 
                    PATHTO_SERVICE_CONFIG_FILE,
                    true,
                    CYMEVIA_MANUAL_DL,
                    Arguments);
                // Runs only after SetValues, so the timer starts with the paths already set; an
                // exception from either call goes to the catch below.
                service.StartTimer();
            }
            catch (Exception ex)
            {
                // Errors are logged, then rethrown, so the service manager is told that the start
                // failed.
                service.LogEvent(ex.ToString());
                throw;
            }
        }
        protected override void OnStop()
        {
            // Only a log entry is written here; this method makes no call to stop the timer.
            service.LogEvent("Service is being stopped");
        }
    }
}
