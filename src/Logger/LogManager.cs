using Serilog;
using Serilog.Events;
using System;
using System.IO;
using System.Reflection;

namespace TivaCUpdater.Logger
{
	public static class LogManager
	{
		/// <summary>
		/// Get log level based of input string argument
		/// </summary>
		/// <param name="arg">log level string argument</param>
		/// <returns>corresponding log level</returns>
		public static LogLevel GetLogLevel(string arg)
		{
			// The match is case-sensitive. "Info", null or any unknown text falls to
			// LogLevel.None.
			switch (arg)
			{
				case "verbose":
					return LogLevel.Verbose;
				case "debug":
					return LogLevel.Debug;
				case "info":
					return LogLevel.Info;
				case "warning":
					return LogLevel.Warning;
				case "error":
					return LogLevel.Error;
				case "fatal":
					return LogLevel.Fatal;
				default:
					return LogLevel.None;
			}
		}

		/// <summary>
		/// Setups Serilog logging providers: file and console sinks.
		/// Log level is set based on '-log' command argument.
		/// </summary>
		/// <param name="logLevel">selected logging level</param>
		/// <exception cref="UnauthorizedAccessException">applications missing administrator permissions</exception>
		/// <exception cref="Exception">any other exception</exception>
		public static void SetupLogging(Logger.LogLevel logLevel)
		{
			try
			{
				// The log folder sits next to the executable, so writing to it needs write access
				// to the install directory.
				string logDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), LogDirectory);
				string logFilename = "log_.txt";

				// create log directory if it doesn't exist
				if (!Directory.Exists(logDir))
					Directory.CreateDirectory(logDir);

				// delete all log files which are 7 days old
				try
				{
					// This removes every file in the folder that was last written more than 7 days
					// ago, not only log files. Errors are swallowed so that a locked file does not
					// stop logging setup.
					foreach (var filePath in Directory.GetFiles(logDir))
					{
						FileInfo fileInfo = new FileInfo(filePath);
						if (fileInfo.LastWriteTime < DateTime.Now.AddDays(-7))
							fileInfo.Delete();
					}
				}
				catch { }

				// setup log paths
				string logPath = Path.Combine(logDir, logFilename);

				// setup log level
				var loggerConfig = new LoggerConfiguration();
				// LogLevel.None matches no case, so Serilog's default minimum level (Information)
				// stays in effect.
				switch (logLevel)
				{
					case LogLevel.Fatal:
						loggerConfig = loggerConfig.MinimumLevel.Fatal();
						break;
					case LogLevel.Error:
						loggerConfig = loggerConfig.MinimumLevel.Error();
						break;
					case LogLevel.Warning:
						loggerConfig = loggerConfig.MinimumLevel.Warning();
						break;
					case LogLevel.Info:
						loggerConfig = loggerConfig.MinimumLevel.Information();
						break;
					case LogLevel.Debug:
						loggerConfig = loggerConfig.MinimumLevel.Debug();
						break;
					case LogLevel.Verbose:
						loggerConfig = loggerConfig.MinimumLevel.Verbose();
						break;
				}

				// Both sinks accept Verbose, so the minimum level above is the only filter. The
				// file sink rolls daily and inserts the date before the extension of "log_.txt".
				// It caps each file at 1 GiB and keeps 31 files, though the 7-day cleanup normally
				// removes files first.
				loggerConfig = loggerConfig.WriteTo.Console(LogEventLevel.Verbose, "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");

				// setup sinks
				loggerConfig = loggerConfig.WriteTo.File(path: logPath,
														 restrictedToMinimumLevel: LogEventLevel.Verbose,
														 outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
														 fileSizeLimitBytes: 1024 * 1024 * 1024, // max 1GB
														 retainedFileCountLimit: 31, // logs up to 1 month
														 rollingInterval: RollingInterval.Day);

				// assign logger
				Log.Logger = loggerConfig.CreateLogger();
			}
			catch (UnauthorizedAccessException e)
			{
				string err = "Couldn't create log file!" + Environment.NewLine +
							 "Make sure this application is running with administrator permissions." + Environment.NewLine +
							 "UnauthorizedAccessException: " + e.Message;
				// If setup failed before Log.Logger was assigned, this goes to the previous
				// logger, which is Serilog's silent logger on first setup. The new exception
				// carries only the message text.
				Log.Error("LogManager> " + err);
				throw new UnauthorizedAccessException(err);
			}
			catch (Exception e)
			{
				string err = "Couldn't create log file!." + Environment.NewLine +
							 "Exception: " + e.Message;
				Log.Error("LogManager> " + err);
				throw new Exception(err);
			}
		}

		public static void CloseLogging()
		{
			// Call on exit so that buffered file writes are flushed and the file sink is released.
			Log.CloseAndFlush();
		}

		private const string LogDirectory = "log";
	}
}
