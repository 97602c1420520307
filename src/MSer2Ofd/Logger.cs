/*
 * Configures log4net in code. Every call first removes the root logger's appenders. Messages then
 * go to a file under the common application data folder that rolls over by date and, when
 * enableConsole is true, also to the console. Other classes write through the static logger field.
 */
namespace MSer2Ofd
{
    using log4net;
    using log4net.Appender;
    using log4net.Config;
    using log4net.Layout;
    using log4net.Repository.Hierarchy;

    using System;
    using System.IO;

    class Logger
    {
        public static readonly ILog logger = LogManager.GetLogger ("MSer2Ofd");

        public static void logConfigure (Boolean enableConsole)
        {
            var hierarchy = (log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository ();
            // Removing the existing appenders first keeps a repeated call from sending each
            // message twice.
            hierarchy.Root.RemoveAllAppenders ();

            // File lines hold the date and time, the level padded to five characters and then the
            // message.
            PatternLayout patternLayoutFile = new PatternLayout
            {
                ConversionPattern = "%d | %-5p | %m%n"
            };
            patternLayoutFile.ActivateOptions ();

            PatternLayout patternLayoutConsole = new PatternLayout
            {
                ConversionPattern = "%d{HH:mm:ss,fff} : %m%n"
            };
            patternLayoutConsole.ActivateOptions ();

            // MinimalLock opens the file only while each message is written, so other processes
            // can open it between writes.
            RollingFileAppender roller = new RollingFileAppender
            {
                AppendToFile = true,
                LockingModel = new FileAppender.MinimalLock ()
            };

            // The folder is created first so the appender has a place for its file.
            Directory.CreateDirectory (Environment.GetFolderPath (Environment.SpecialFolder.CommonApplicationData) + @"\MSer2Ofd");
            roller.File = Environment.GetFolderPath (Environment.SpecialFolder.CommonApplicationData) + @"\MSer2Ofd\MSer2Ofd.log";

            roller.Layout = patternLayoutFile;
            // Date rolling starts a new file when the date changes, and the earlier file takes the
            // date as a -yyyyMMdd suffix.
            roller.RollingStyle = RollingFileAppender.RollingMode.Date;
            roller.DatePattern = "-yyyyMMdd";
            roller.MaxSizeRollBackups = 60;
            roller.ActivateOptions ();
            if (enableConsole)
            {
                ConsoleAppender consoleAppender = new ConsoleAppender
                {
                    Layout = patternLayoutConsole
                };
                BasicConfigurator.Configure (roller, consoleAppender);
            }
            else
            {
                BasicConfigurator.Configure (roller);
            }
        }
    }
}
