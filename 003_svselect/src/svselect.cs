/*
 * Covers the startup side of the chooser: the package data model, the exit-code constants, a
 * shared log writer and the App class. App.OnStartup opens the log and reads three arguments: a
 * session id, a true/false launch flag and a JSON file path. It deserializes that file into
 * CAppOptInPackages, then looks up a shortcut name and a base64 icon for each package in a
 * per-package JSON file. MainWindow later reads the result through ISvselectApp, and an argument
 * or file error logs a message and shuts down with a matching ErrorCode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Text.Json;
using Microsoft.Win32;

namespace svselect
{
	/// <summary>
	/// One package entry from the input JSON. App.OnStartup always overwrites icon and
	/// display_name, but overwrites display_app_name only when a shortcut name is found.
	/// </summary>
	public class CAppOptInPackage
	{
#pragma warning disable CA1707
		/// <summary>
		/// SearchOnDemandInJson strips the first and last characters of this value to build a file
		/// name, so it must be at least two characters long.
		/// </summary>
		public string guid { get; set; }
		public string name { get; set; }
		public string version { get; set; }
		public List<string> markers { get; set; }
		public string icon { get; set; }
		public string display_name { get; set; }
		public string display_app_name { get; set; }
#pragma warning restore CA1707
	}
	/// <summary>
	/// Root of the input JSON, with property names matched case-insensitively at load; packages
	/// starts as an empty list, so a document with no packages field still gives an empty list.
	/// </summary>
	public class CAppOptInPackages
	{
#pragma warning disable CA1707
		public string app_product_guid { get; set; }
        public string launch_path { get; set; }
		public List<CAppOptInPackage> packages { get; set; }
#pragma warning restore CA1707

		public CAppOptInPackages()
		{
			packages = new List<CAppOptInPackage>();
		}
	}

	/// <summary>
	/// The selection codes from MainWindow.Launch, 1000 through 5000, never equal any of these
	/// values.
	/// </summary>
	public class ErrorCode
	{
		// Success code
		public const int ERROR_SUCCESS = 0x0;

		// Windows System Error Code
		// The system cannot find the file specified. 
		public const int ERROR_FILE_NOT_FOUND = 0x2;

		// The wait operation timed out. 
		public const int WAIT_TIMEOUT = 0x102;

		// The parameter is incorrect. 
		public const int ERROR_INVALID_PARAMETER = 0x57;

		// Operation completed successfully with unexpected behavior
		public const int ERROR_IO_PENDING = 0x3E5;

		// The operation was canceled by the user.
		public const int ERROR_CANCELLED = 0x4FF;
	}

	internal class Log
	{
		/// <summary>
		/// These stay null until LogInitialize succeeds, and WriteLog checks mutexLog to detect
		/// that.
		/// </summary>
		static FileStream fs;
		static StreamWriter swLog;
		static Mutex mutexLog;
		const string strLogFile = "svselect.log";
		const int TIMEOUT_200_MILLISECONDS = 200;

        /// <summary>
        /// The log sits in a Logs folder beside the executable named by the service's ImagePath
        /// value. For example, "C:\Svc\svc.exe" is trimmed of its quotes, giving
        /// C:\Svc\Logs\svselect.log. A missing registry key returns ERROR_FILE_NOT_FOUND, and an
        /// exception while opening the file or the mutex returns its HResult.
        /// </summary>
        public static int LogInitialize()
		{
			string strAppVolumesImagePath = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\services\svservice", "ImagePath", "");
			if (strAppVolumesImagePath == null)
				return ErrorCode.ERROR_FILE_NOT_FOUND;

			strAppVolumesImagePath = strAppVolumesImagePath.Trim(new char[] { '\"', '\\' }); // remove start and end quotation marks;
			string strLogDir = Path.GetDirectoryName(strAppVolumesImagePath) + @"\Logs";

			Directory.CreateDirectory(strLogDir);

            string strLogFilePath = strLogDir + "\\" + strLogFile;

            try
			{
				// Append mode with FileShare.ReadWrite lets several processes hold the file open
				// at once, AutoFlush writes out each line immediately, and the named mutex orders
				// writers that share it.
				fs = new FileStream(strLogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
				swLog = new StreamWriter(fs);
				swLog.AutoFlush = true;
				mutexLog = new Mutex(false, "svselectLog");
			}
			catch (Exception e)
			{
				return e.HResult;
			}
			return ErrorCode.ERROR_SUCCESS;
		}
        

		public static void WriteLog(string strText)
		{
            // Do nothing if the mutex is not initialized
			if (mutexLog == null)
				return;

			// If the mutex is not obtained within 200 ms, the message is dropped without any
			// error.
			if (mutexLog.WaitOne(TIMEOUT_200_MILLISECONDS))
			{
                // Get session ID
                int iSessionId = System.Diagnostics.Process.GetCurrentProcess().SessionId;

                // Make sure that it writes to the end of file in case that it is redirected in the child process
                fs.Seek(0, SeekOrigin.End);

				DateTime now = DateTime.UtcNow;

				if (swLog != null)
					// Add log info with session ID, UTC-based time stamps
					swLog.WriteLine("[{0:yyyy-MM-dd HH:mm:ss.fff} UTC] [SessionId: {1}] {2}", now, iSessionId, strText);

				mutexLog.ReleaseMutex();
			}
		}
	};

	// What MainWindow reads from the application that shows it: svselect's App, or UserDialogs' App.
	public interface ISvselectApp
	{
		CAppOptInPackages oPackagesData { get; }
		bool bLaunchApp { get; }
		string sessionId { get; }
		string strJsonFilePath { get; }
	}

	public partial class App : Application, ISvselectApp
	{
#pragma warning disable CA1707
        public const string strProgramDataPackage = @"C:\ProgramData\Renvivan\AppVolumes\PackageData";
		public CAppOptInPackages oPackagesData { get; set; }
		public bool bLaunchApp { get; set; }
		public string sessionId { get; set; }
		public string strJsonFilePath { get; set; }
#pragma warning restore CA1707
		protected override void OnStartup(StartupEventArgs e)
		{
			Log.LogInitialize();
            // Arguments: [0] is the session id, [1] the launch flag read by Boolean.TryParse (so
            // "true" and "True" both parse), and [2] the path of the packages JSON; any further
            // arguments are ignored.
            if (e.Args.Length >= 3)
			{
				sessionId = e.Args[0];
				bool bLaunchApp = false;
				if (!Boolean.TryParse(e.Args[1], out bLaunchApp))
				{
					Log.WriteLog($"Second parameter should have been true or false instead of: {e.Args[1]}");
					Environment.ExitCode = ErrorCode.ERROR_INVALID_PARAMETER;
					Current.Shutdown(ErrorCode.ERROR_INVALID_PARAMETER);
					return;
				}

				this.bLaunchApp = bLaunchApp;
				strJsonFilePath = e.Args[2];
				if (!File.Exists(strJsonFilePath))
				{
					Log.WriteLog($"The input file was not found: {strJsonFilePath}");
					Environment.ExitCode = ErrorCode.ERROR_FILE_NOT_FOUND;
					Current.Shutdown(ErrorCode.ERROR_FILE_NOT_FOUND);
					return;
				}
				string strJsonContent = File.ReadAllText(strJsonFilePath);
				JsonSerializerOptions options = new JsonSerializerOptions() { PropertyNameCaseInsensitive = true };
				oPackagesData = System.Text.Json.JsonSerializer.Deserialize<CAppOptInPackages>(strJsonContent, options);
				if (oPackagesData != null)
				{                   
					// Per-package files are looked up under strProgramDataPackage\<session
					// id>\<app_product_guid>.
					string strPackageDataPath = $@"{strProgramDataPackage}\{e.Args[0]}\{oPackagesData.app_product_guid}";
                    // Each package's icon is replaced even when the lookup finds nothing, leaving
                    // an empty string, while display_name is always copied from name.
                    foreach (var package in oPackagesData.packages)
					{
                        (string strShortcutName, string b64IconBytes) = SearchOnDemandInJson(oPackagesData.launch_path, package.guid, strPackageDataPath);
                        package.icon = b64IconBytes;
						if (strShortcutName.Length != 0)
							package.display_app_name = strShortcutName;
						package.display_name = package.name;
					}
				}
				else
				{
					Log.WriteLog($"No package information in the json file. [{strJsonFilePath}]");
					Log.WriteLog($"Json file content. [{strJsonContent}]");
					Environment.ExitCode = ErrorCode.ERROR_INVALID_PARAMETER;
					Current.Shutdown(ErrorCode.ERROR_INVALID_PARAMETER);
				}
			}
			else
			{
				Log.WriteLog("Not enough arguments");
				Environment.ExitCode = ErrorCode.ERROR_INVALID_PARAMETER;
				Current.Shutdown(ErrorCode.ERROR_INVALID_PARAMETER);
			}
			base.OnStartup(e);
		}

		/// <summary>
		/// Returns the shortcut name and base64 icon data for the first shortcut whose path matches
		/// strLaunchPath, ignoring case. It returns two empty strings when the file is missing,
		/// strLaunchPath is empty or no shortcut matches. An id of {ABC} reads
		/// &lt;strPackageDataPath&gt;\{ABC}\ABC.json.
		/// </summary>
		private (string, string) SearchOnDemandInJson(string strLaunchPath, string strPackageID, string strPackageDataPath)
		{
			string strJsonFile = strPackageDataPath + @"\" + strPackageID + @"\" + strPackageID.Substring(1, strPackageID.Length - 2) + ".json";
			if (!File.Exists(strJsonFile))
			{
				Log.WriteLog(@"Package-specific json file was not found (this may be harmless): " + strJsonFile);
				return ("", "");
			}

			JsonDocument oJsonDoc = JsonDocument.Parse(File.ReadAllText(strJsonFile));
			JsonElement root = oJsonDoc.RootElement;
			// on_demand_data must contain both shortcuts and icons, because GetProperty throws
			// KeyNotFoundException when either is absent.
			JsonElement arrayShortcuts = root.GetProperty("on_demand_data").GetProperty("shortcuts");
			JsonElement icons = root.GetProperty("on_demand_data").GetProperty("icons");
			if (strLaunchPath.Length != 0)
			{
                foreach (JsonElement element in arrayShortcuts.EnumerateArray())
				{
                    // On MVP r1.1, the main executable may not be the same due to the msix packages reformed.
                    // Check the path of the shortcut link
                    if (String.Equals(element.GetProperty("path").GetString(), strLaunchPath, StringComparison.OrdinalIgnoreCase))
					{
						string strName = element.GetProperty("name").GetString();
						// iconIndex is stored as a string and parsed. An index past the end of
						// icons, such as 5 with three icons, is redirected through target_app to
						// that non_msix target app's app_icon, which is also a string index into
						// icons.
						int iIconIndex = int.Parse(element.GetProperty("iconIndex").GetString());
						if (iIconIndex >= icons.GetArrayLength())
						{
							// Icon is supposed to be non-msix app icon.
							// Get target app index. And it will be used to read msix app icon
							int iTargetApp = element.GetProperty("target_app").GetInt32();
							iIconIndex = int.Parse(root.GetProperty("on_demand_data").GetProperty("non_msix").GetProperty("target_apps")[iTargetApp].GetProperty("app_icon").GetString());
						}
						string strData = icons[iIconIndex].GetProperty("data").GetString();
						// The document is disposed on both return paths; GetString has already
						// produced .NET strings, so the returned values stay valid afterwards.
						oJsonDoc.Dispose();

						return (strName, strData);
					}
				}
				Log.WriteLog("Error: Failed to find [" + strLaunchPath + "] in the json [" + strJsonFile + "]");
			}
			oJsonDoc.Dispose();
			return ("", "");
		}
	}
}
