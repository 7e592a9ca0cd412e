/*
 * Sets up logging before the application window opens. OnStartup calls StartLog first, so logging
 * is ready before base startup runs. StartLog attaches one date-rolling file appender to the
 * log4net root, writing one file per day under the Logs subfolder of the data folder.
 */
using System.IO;
using System.Windows;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace JetFiler
{
	/// <summary>
	/// 起動。ログをアプリケーションデータフォルダの Logs に、一日一ファイル (yyyyMMdd.log) で書いてから MainWindow を開く
	/// </summary>
	public partial class App : Application
	{
		protected override void OnStartup(StartupEventArgs e) {
			StartLog();
			base.OnStartup(e);
		}

		/// <summary>
		/// ログを書き始める。ログの保存で LogManager.Shutdown したあとにも呼ぶ
		/// </summary>
		internal static void StartLog() {
			// File ends with a directory separator and StaticLogFileName is false, so each file
			// name comes only from DatePattern, giving names like yyyyMMdd.log.
			var appender = new RollingFileAppender();
			appender.File = Path.Combine(MyDataSet.appDataFolder, "Logs") + Path.DirectorySeparatorChar;
			appender.AppendToFile = true;
			appender.StaticLogFileName = false;
			appender.RollingStyle = RollingFileAppender.RollingMode.Date;
			appender.DatePattern = "yyyyMMdd'.log'";
			appender.Layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
			appender.ActivateOptions();
			// BasicConfigurator attaches the appender to the root logger, so loggers made with
			// LogManager.GetLogger anywhere write through it.
			BasicConfigurator.Configure(appender);
		}
	}
}
