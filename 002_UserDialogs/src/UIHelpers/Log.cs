/*
 * Writes timestamped log lines to a shared file through a background task. LogInitialize finds the
 * log folder from a service's registry ImagePath, opens the file for appending, creates a named
 * mutex and starts the writer loop. WriteLog only formats a line and enqueues it, so it never
 * touches the file itself. Until LogInitialize has created the mutex, WriteLog drops every line.
 */
namespace UIHelpers
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using System.Threading.Tasks;
	using AppVolumes.Common.Logging;
	using Microsoft.Win32;


	public class Log {
		static FileStream fs = null;
		static StreamWriter swLog = null;
		static Mutex mutexLog = null;
		static string strProcess = null;
		const int TIMEOUT_200_MILLISECONDS = 200;

		static ConcurrentQueueWithWait<String> queue = new ConcurrentQueueWithWait<String>();

		public static int LogInitialize(string strProcessBeingLogged) {
			strProcess = strProcessBeingLogged;

			var strPath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\services\svservice", "ImagePath", "");
			if(strPath == null)
			{
                return ErrorHandler.ERROR_FILE_NOT_FOUND;
			}
			try
			{
				// Strips quotes and backslashes from both ends, so a quoted C:\dir\svc.exe yields
				// C:\dir\Logs as the log folder.
				strPath = strPath.Trim(new char[] {'"', '\\'});
				var strDir = Path.GetDirectoryName(strPath) + @"\Logs";
                Directory.CreateDirectory(strDir);
				fs = new FileStream(strDir + @"\AppVolumesUserDialogs.log", FileMode.Append, FileAccess.Write
                                    , FileShare.ReadWrite);
				swLog = new StreamWriter(fs);
				swLog.AutoFlush = true;
				mutexLog = new Mutex(false, "AppVolumesUserDialogsLog");
				// begin a background task to log, so a performance delay in logging to the queued-up messages to the file cannot slow down the app.
				Task.Run(async () => {
					while(true) {
						var strNextMsg = await queue.WaitAndPopAsync();   // returns only when queue not empty.
						// The named mutex makes these writes take turns with other processes that
						// append to the same file. If the mutex is not acquired within 200 ms, the
						// popped line is not written.
						if (mutexLog.WaitOne(TIMEOUT_200_MILLISECONDS))
						{
							swLog.WriteLine(strNextMsg);
							mutexLog.ReleaseMutex();
						}
					}
				});

			}
			catch (Exception e)
			{
				return e.HResult;
			}
            return ErrorHandler.ERROR_SUCCESS;
		}


		public static void WriteLog(string strText, [CallerMemberName] string strCaller = "")
		{
			if(GlobalLogSettings.nLogLevel == 0 /* 0=OFF, 1,2,=ON */) 
			{
				return;
			}
			if (mutexLog == null)
			{
				return;
			}

			var currentProcess= Process.GetCurrentProcess();
			int procId = currentProcess.Id;
			int sessionId = currentProcess.SessionId;

			string strNewLine = string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff} UTC] [{1}] [SessionId: {2}] [ProcId: {3}] [{4}] {5}", DateTime.UtcNow, strProcess, sessionId, procId, strCaller, strText);
            queue.Enqueue(strNewLine);
		}


		public static void Flush()
		{
			if (queue.HasMessage())
			{
				// Gives the writer one 200 ms pause when lines are pending, and does not check the
				// queue again afterwards.
				System.Threading.Thread.Sleep(TIMEOUT_200_MILLISECONDS);
			}
		}

	}

}
