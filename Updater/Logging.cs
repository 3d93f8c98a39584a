/*
 * Loads log4net settings from updater-log4net.config beside the application, once per process,
 * before any logging is used.
 */
using System;
using System.IO;
using log4net;
using log4net.Config;

namespace Updater
{
    public class Logging
    {
        public static void SetupLogging()
        {
            // Skipped once configured, so each UpdateChecker constructor can call this without
            // reloading; a missing config file throws instead.
            if (!LogManager.GetRepository().Configured)
            {
                    FileInfo configFile = new FileInfo(AppDomain.CurrentDomain.BaseDirectory+"\\updater-log4net.config");
                    if (!configFile.Exists)
                    {
                        throw new System.IO.FileLoadException(
                            string.Format("The configuration file {0} does not exist", configFile));
                    }
                    XmlConfigurator.Configure(configFile);
            }
        }
    }
}
