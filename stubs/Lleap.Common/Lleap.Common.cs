// Stand-in for the Lleap.Common logging and shared-configuration library. Only what ObbeNor's Log
// calls: a logger that hands on to Serilog's file sink, and the shared log folder.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using Serilog;

namespace Lleap.Common.Logger.Enums
{
    public enum LoggingLevel
    {
        Trace,
        Information,
        Warning,
        Error
    }
}

namespace Lleap.Common.Logger.Models
{
    public class Configuration
    {
        /// <summary>
        /// The program's log file: its name with ".log", in the "Logger:LogLocation" folder.
        /// </summary>
        public string CompleteLoggingFilePath { get; private set; }

        public Configuration(NameValueCollection settings)
        {
            this.CompleteLoggingFilePath = Path.Combine(settings["Logger:LogLocation"], Assembly.GetEntryAssembly().GetName().Name + ".log");
        }
    }
}

namespace Lleap.Common.Logger
{
    public interface ILogger
    {
        Models.Configuration Config { get; }

        void Debug(string format, params object[] args);
        void Debug(string message, Exception exception);
        void Info(string format, params object[] args);
        void Info(string message, Exception exception);
        void Warn(string format, params object[] args);
        void Warn(string message, Exception exception);
        void Error(string format, params object[] args);
        void Error(string message, Exception exception);
    }

    public static class LoggerFactory
    {
        public static ILogger Logger(Models.Configuration config)
        {
            return new FileLogger(config);
        }
    }

    /// <summary>
    /// Writes to the configured file through Serilog and to nothing else. The file is shared, so
    /// several running copies of a program log into it together; the shared sink makes no folder,
    /// so the folder is made here.
    /// </summary>
    class FileLogger : ILogger
    {
        private Serilog.ILogger logger;

        public Models.Configuration Config { get; private set; }

        public FileLogger(Models.Configuration config)
        {
            this.Config = config;
            Directory.CreateDirectory(Path.GetDirectoryName(config.CompleteLoggingFilePath));
            this.logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.File(config.CompleteLoggingFilePath, shared: true).CreateLogger();
        }

        public void Debug(string format, params object[] args) { this.logger.Debug(format, args); }
        public void Debug(string message, Exception exception) { this.logger.Debug(exception, message); }
        public void Info(string format, params object[] args) { this.logger.Information(format, args); }
        public void Info(string message, Exception exception) { this.logger.Information(exception, message); }
        public void Warn(string format, params object[] args) { this.logger.Warning(format, args); }
        public void Warn(string message, Exception exception) { this.logger.Warning(exception, message); }
        public void Error(string format, params object[] args) { this.logger.Error(format, args); }
        public void Error(string message, Exception exception) { this.logger.Error(exception, message); }
    }
}

namespace Lleap.Common.Configs.SharedConfigurations
{
    public interface IBaseFolders
    {
        string LogFolder { get; }
    }
}

namespace Lleap.Common.Configs
{
    /// <summary>
    /// Builds the shared configurations; the stand-in knows only IBaseFolders.
    /// </summary>
    public class ConfigStore
    {
        public T Build<T>() where T : class
        {
            return (T)(object)new BaseFolders();
        }
    }

    /// <summary>
    /// The log folder is "Logs" in the user's local application data.
    /// </summary>
    class BaseFolders : SharedConfigurations.IBaseFolders
    {
        public string LogFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Logs"); }
        }
    }
}
