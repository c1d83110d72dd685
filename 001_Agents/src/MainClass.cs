/*
 * Process entry point. It creates the per-user data folder if needed, sets up a composite logger
 * that writes to trace output and to date-rolled files, and deletes log files that are 30 or more
 * days old. Then it runs the AppKit application loop. Unhandled exceptions are logged as fatal
 * while that loop runs.
 */
using System;
using System.IO;
using System.Linq;
using BitFactory.Logging;

namespace Acquisition_Agent
{
    static class MainClass
    {
        public static readonly CompositeLogger Logger = new CompositeLogger();

        /// <summary>
        /// Recomputed from HOME on each read, for example /Users/someone/Library/AcquisitionAgent;
        /// if HOME is unset, Path.Combine throws.
        /// </summary>
        public static string AppDataPath
        {
            get
            {
                var homePath = Environment.GetEnvironmentVariable("HOME");
                var path = Path.Combine(homePath, "Library", "AcquisitionAgent");
                return path;
            }
        }

        static void Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException;

            if (!Directory.Exists(AppDataPath))
                Directory.CreateDirectory(AppDataPath);

            Logger.AddLogger(
                "TraceLogger",
                new TraceLogger());
            Logger.AddLogger(
                "RollingFileLogger",
                new RollingFileLogger(
                    new RollingFileLogger.RollOverDateStrategy(
                        Path.Combine(AppDataPath, "Acquisition Agent_{timestamp:yyyy_MM_dd}.txt"))));

            Logger.Application = "Acquisition Agent";
            Logger.LogInfo($"Application start. Version: {Agent.Common.AutoUpdate.CoreVersion}");
            Logger.LogInfo($"Logging to: {AppDataPath}");

            // remove logfiles at least 30 days old
            try
            {
                var logfiles = Directory.GetFiles(AppDataPath, "Acquisition Agent_*.txt");
                // Age is measured from each file's creation time. Any failure is logged and does
                // not stop startup.
                var oldLogfiles = logfiles.Where(logfilePath => (DateTime.Now - File.GetCreationTime(logfilePath)).TotalDays >= 30.0);

                foreach (var logfilePath in oldLogfiles)
                {
                    File.Delete(logfilePath);
                }
            }
            catch (Exception oops)
            {
                Logger.LogError(oops);
            }

            AppKit.NSApplication.Init();
            // Blocks until the application quits; the handler is removed only after that.
            AppKit.NSApplication.Main(args);

            AppDomain.CurrentDomain.UnhandledException -= CurrentDomainUnhandledException;
        }

        static void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = e.ExceptionObject as Exception;

            // Exception objects that are not of type Exception are ignored.
            if (ex is null) return;

            Logger.LogFatal(ex);
        }
    }
}
