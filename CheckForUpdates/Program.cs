using System.Security.Cryptography;
using Microsoft.Win32;
using Updater;

namespace CheckForUpdates
{
    class Program
    {
        public static void Main(string[] args)
        {
            // The settings file lies one folder above the executable's folder, wherever the
            // program is started from.
            UpdateChecker checker = new UpdateChecker(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "..\\secure.cfg"));
            // Blocking Wait keeps the process alive until the asynchronous check completes.
            checker.CheckForUpdates().Wait();
        }
    }

}
