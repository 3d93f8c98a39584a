/*
 * Entry point that runs the schedule service under the service control manager, or just constructs
 * it and blocks when started from a console, and declares the installer class used by install
 * tooling.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Threading;

namespace Dotnet_Service
{
    static class Program
    {
        static void Main(string[] args)
        {
            string arg;
            try
            {
                // With no arguments args[0] throws, and the catch turns that into an empty string
                // handed to schedule.
                arg = args[0];
            }
            catch
            {
                arg = "";
            }
            if (!Environment.UserInteractive)
            {
                // The service is being started by the OS.
                ServiceBase[] ServicesToRun = new ServiceBase[] { new schedule(arg) };

                ServiceBase.Run(ServicesToRun);
            }
            else
            {
                schedule dotnetService = new schedule(arg);
                // -1 waits forever; the constructor has run, but OnStart is not called on this
                // path.
                Thread.Sleep(-1);
            }
        }
    }

    [RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
        }
    }
}
