/*
 * Writes timestamped lines to one log file per process, created in the shared data folder at type
 * initialization and named after the start time. Each write waits up to three seconds for a mutex,
 * so threads in this process take turns; a line is dropped if the wait times out. Detail lines are
 * written only within a minute of the last restartDetail call, or at any time when the DetailLog
 * setting is nonzero. initLog reads that setting, logs environment data, prunes old log files and
 * then starts the detail window.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorlaRia
{
	// dll 内・プロセス内・スレッド間で関数呼出をするので、スレッドセーフ必須
	static internal class Log
	{
		// A detailed log is turned on while the Application is launching and for a minute since started.
		const int kDetailON = 60000;// 1minutes

		static int sDetailLog;
		static System.Threading.Mutex sMutex;

		static string sLogFolder;
		static string sLogPath;
		static System.IO.StreamWriter sLogWriter;
		static System.Diagnostics.Stopwatch sTimer;
		static Log()
		{
			sDetailLog = 0;
			sMutex = new System.Threading.Mutex();

			sLogFolder = AppInfo.getDataPath();

			var now = DateTime.Now;
			// This sortable timestamp name means that ordering file names as strings also orders
			// them by start time, which the pruning in initLog relies on.
			var nowString = now.ToString("yyyyMMdd-HHmmss-fff") + "h";

			sLogPath = sLogFolder + @"\" + nowString + ".log";
			sLogWriter = new System.IO.StreamWriter(sLogPath);
		}

		public static void initLog()
		{
			WriteLine("**************** start *****************");
			WriteLine("Coomand: " + Environment.CommandLine);
			WriteLine("sLogPath: " + sLogPath);

			var osInfo = Environment.OSVersion;
			WriteLine(string.Format("OS: {0} / {1}bits", osInfo.ToString(), Environment.Is64BitOperatingSystem ? 64 : 32));

			sDetailLog = Settings.DetailLog;
			WriteLine(string.Format("DetailLog: {0}", sDetailLog));

			var files = System.IO.Directory.GetFiles(sLogFolder, "*.log");
			var fileCount = files.OrderBy((string name) => name).Count();
			WriteLine(string.Format("log file count={0}", fileCount));

			var cnt = 0;
			foreach (var file in files.OrderBy((string name) => name))
			{
				cnt++;
				// 古いログ削除は直近20ぐらいを残す
				if (20 <= (fileCount - cnt))
				{
					try
					{
						WriteLine(string.Format("Deleting [{0}] {1}", cnt, file));
						System.IO.File.Delete(file);
					}
					catch (Exception ex)
					{
						WriteLine(string.Format("Delete error : {0}", ex));
					}
				}
				else
				{
					WriteLine(string.Format("         [{0}] {1}", cnt, file));
				}
			}
			restartDetail();
		}
		[DynamicSecurityMethod]
		public static void WriteLine(string logString, [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNo = 0)
		{
			var now = DateTime.Now;
			var owned = false;
			try
			{
				// The assignment inside the condition records whether the mutex was acquired, so
				// finally releases it only in that case; after the three-second timeout the line
				// is skipped.
				if (owned = sMutex.WaitOne(3 * 1000))
				{
					outputLog(now, logString, filePath, lineNo);
				}
			}
			finally
			{
				if (owned)
				{
					sMutex.ReleaseMutex();
				}
			}
		}
		public static void WriteLineDetail(string logString, [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNo = 0)
		{
			var now = DateTime.Now;
			var owned = false;
			try
			{
				if (owned = sMutex.WaitOne(3 * 1000))
				{
					// A detail line passes while the stopwatch shows less than 60000 ms since its
					// last restart, or always when DetailLog is nonzero.
					if (sTimer.ElapsedMilliseconds < kDetailON || sDetailLog != 0)
					{
						outputLog(now, "[Detail]" + logString, filePath, lineNo);
					}
				}
			}
			finally
			{
				if (owned)
				{
					sMutex.ReleaseMutex();
				}
			}
		}
		// Restart detailed logging for a minute
		public static void restartDetail()
		{
			WriteLine(string.Format("restartDetail(): {0}", sTimer != null));
			var owned = false;
			try
			{
				if (owned = sMutex.WaitOne(3 * 1000))
				{
					// The stopwatch is created on the first call, so initLog must run before
					// WriteLineDetail reads sTimer.
					if (sTimer == null)
					{
						sTimer = new System.Diagnostics.Stopwatch();
					}
					sTimer.Restart();
				}
			}
			finally
			{
				if (owned)
				{
					sMutex.ReleaseMutex();
				}
			}
		}
		static private void outputLog(DateTime now, string logString, string filePath, int lineNo)
		{
			var datetimeString = now.ToString("yyyy/MM/dd-HH:mm:ss.fff");
			// Keeps only the text after the last backslash of the caller's source path, so a path
			// ending in \src\Log.cs becomes Log.cs; with no backslash, LastIndexOf gives -1 and
			// the whole path is kept.
			var filename = filePath.Substring(filePath.LastIndexOf(@"\") + 1);
			sLogWriter.WriteLine(string.Format("{0},_{1}_,{2}({3}),\t\t{4}", datetimeString, System.Threading.Thread.CurrentThread.ManagedThreadId, filename, lineNo, logString));
			// Flushing after every line keeps the file current if the process ends without closing
			// the writer.
			sLogWriter.Flush();
		}
		// Output any object as Json in multiple lines
		public static string json(Object iObject)
		{
			var option = new System.Text.Json.JsonSerializerOptions();
			option.Converters.Add(new JsonStringEnumConverter());
			option.WriteIndented = true; // indent json
			return JsonSerializer.Serialize(iObject, option);
		}
	}
}
