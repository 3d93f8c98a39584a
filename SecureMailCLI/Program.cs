/*
 * Builds three file paths from the application's base directory, then runs the mail session's
 * startup task and blocks until it finishes.
 */
using System;
using SecureMailLib.sessions;

namespace SecureMailCLI
{
    class Program
    {
        static void Main(string[] args)
        {
            // Config and sequence files are read from the parent of the base directory.
            String cfgfile = AppDomain.CurrentDomain.BaseDirectory + "..\\secure.cfg";
            String seqfile = AppDomain.CurrentDomain.BaseDirectory + "..\\sequence.cfg";
            String logfile = AppDomain.CurrentDomain.BaseDirectory + System.IO.Path.DirectorySeparatorChar + "TALTALIXService.log";

            var ms = new SecureMailSession(cfgfile, seqfile, logfile);
            // Wait keeps Main alive until the task ends; failures surface as an
            // AggregateException.
            ms.StartSessions().Wait();
        }
    }
}
