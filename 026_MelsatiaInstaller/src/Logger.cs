using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace Melsatia.Installer
{
    /// <summary>
    /// Setup's log, kept by log4net in MelsatiaInstaller.log in the temp folder.
    /// </summary>
    public class Logger
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Logger));

        public Logger()
        {
            if (!LogManager.GetRepository().Configured)
            {
                PatternLayout layout = new PatternLayout("%date %-5level %message%newline");
                FileAppender appender = new FileAppender();
                appender.File = Path.Combine(Path.GetTempPath(), "MelsatiaInstaller.log");
                appender.Layout = layout;
                appender.ActivateOptions();
                BasicConfigurator.Configure(appender);
            }
        }

        public void InfoLog(string message)
        {
            log.Info(message);
        }

        public void ErrorLog(string message)
        {
            log.Error(message);
        }
    }
}
