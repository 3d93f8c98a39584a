using System.Security.Cryptography;
using Microsoft.Win32;
using Updater;

namespace CheckForUpdates
{
    class Program
    {
        public static void Main(string[] args)
        {
            // Relative path resolves against the current working directory, not the executable
            // folder.
            UpdateChecker checker = new UpdateChecker("..\\secure.cfg");
            // Blocking Wait keeps the process alive until the asynchronous check completes.
            checker.CheckForUpdates().Wait();
        }
    }

}
