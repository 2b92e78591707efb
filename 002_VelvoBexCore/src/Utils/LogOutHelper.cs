/*
 * Configures log4net in code and hands out one named logger. Setup adds a size-rolling file
 * appender and a console appender, which share one layout, to the root logger. ClientLog writes
 * through those root appenders.
 */
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System;
using System.IO;

namespace VelvoBex.Core.Utils
{
	public class LogOutHelper
	{
		public const string LOG_NAME = "ClientLog";
		private static ILog _clientLog;

		public static ILog ClientLog
		{
			get
			{
				// Fetched on first use and then cached; LogManager returns the same logger for the
				// same name.
				if (_clientLog == null)
				{
					_clientLog = LogManager.GetLogger(LOG_NAME);
				}
				return _clientLog;
			}
		}

		public static void Setup(Level infoLevel)
		{
			Hierarchy h = (Hierarchy)LogManager.GetRepository();

			PatternLayout patternLayout = new PatternLayout();
			patternLayout.ConversionPattern = "[%date] %thread-- %-5level--[%M]: %message%newline";
			patternLayout.ActivateOptions();

			RollingFileAppender roller = new RollingFileAppender();
			roller.Name = LOG_NAME;
			// The file keeps Info and above whatever infoLevel is, while the root level set below
			// filters events for both appenders.
			roller.Threshold = Level.Info;
			roller.AppendToFile = true;
			roller.File = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"EvvoLin\IstCrypto\logs\client.log");
			roller.Layout = patternLayout;
			roller.LockingModel = new FileAppender.MinimalLock();
			// Rolls over at 1MB and keeps the current file plus up to five backups.
			roller.MaxSizeRollBackups = 5;
			roller.MaximumFileSize = "1MB";
			roller.RollingStyle = RollingFileAppender.RollingMode.Size;
			roller.StaticLogFileName = true;
			roller.ActivateOptions();

			ConsoleAppender appender = new ConsoleAppender();
			appender.Layout = patternLayout;

			h.Root.AddAppender(roller);
			h.Root.AddAppender(appender);
			h.Root.Level = infoLevel;
			h.Configured = true;
		}
	}
}
