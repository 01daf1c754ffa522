/*
 * Starts the process as one of several dialogs, or as a resident process, chosen by the first
 * command-line argument. OnStartup sets up logging under the lower-cased type name, then builds
 * and shows the window for that type. The svselect path first loads a JSON package list, then
 * reads a JSON file for each package to fill in its display names and icon data. Argument errors
 * end the process through ExitWithReturnCode with no window, so nothing after such a call runs;
 * any exception ends it with the internal-error code.
 */
namespace UserDialogs {
	using System;
	using System.Text;
	using System.Windows;
	using System.IO;
	using UIHelpers;
	using System.Runtime.Remoting.Channels;
	using AppVolumes.Common.Logging;
	using System.Linq;
	using System.Diagnostics;
	using System.Text.Json;
	using System.Security.Policy;
	using System.Text.Json.Nodes;
	public partial class App: Application
	{
        ResidentUserProcess m_residentProcess;
		
		/// <summary>
		/// Filled by SvSelectOnStartup from the JSON file, with each package's icon and display
		/// names completed before the svselect window is built.
		/// </summary>
		public CAppOptInPackages oPackagesData
		{
			get;
			set;
		}

		public bool bLaunchApp
		{
			get;
			set;
		}

		public String sessionId 
		{
			get;
			set;
		}

		public String strJsonFilePath
		{
			get;
			set;
		}

		/// <summary>
		/// Root of the per-session package data; package files sit beneath it by session id,
		/// product guid and package id.
		/// </summary>
		public const string strProgramDataPackage = @"C:\ProgramData\Renvivan\AppVolumes\PackageData";

		protected override void OnStartup(StartupEventArgs e)
		{
		    try {

                if (e.Args.Length >= 1)
                {  // "app.exe" is ignored as first argument
                    // the first parameter tells us which window we are being asked to show.

                    Window window = null;
					// Lower-casing makes the type match without regard to case, so SvSelect and
					// SVSELECT both reach the svselect case.
					String strType = e.Args[0].ToLower();
					// An empty first argument throws here and lands in the catch, so the process
					// exits with ERROR_INTERNAL_ERROR rather than the invalid-parameter code.
					if (strType == "")
					{
						throw new ArgumentException("arg[0] dialog type is mandatory");
					}
					// Its result is not checked; if it fails, later WriteLog calls drop their
					// lines, but the dialog still runs.
					Log.LogInitialize(strType);

					switch (strType)
					{
						case "usersentimentprompt":
							window = new UserSentimentPromptMainWindow(); 
							break;
						
						case "usersentimenterror":
							window = new UserSentimentErrorMainWindow(); 
							break;

						case "svselect":
							// Runs first, setting oPackagesData, sessionId, bLaunchApp and
							// strJsonFilePath before the window is constructed.
							SvSelectOnStartup(e, e.Args.Skip(1).ToArray());  // cut off the first argument
							window = new SvselectMainWindow();
                            break;
						case "fetchversions":
							 window = new FetchVersionsMainWindow(e.Args.Skip(1).ToArray());
							 break;

						case "stayresident": 
                        {
							// Expects stayresident, a name, buffer_size, a number, flags and a
							// number, for example stayresident chan buffer_size 4096 flags 1;
							// fewer than six arguments ends the process.
							if (e.Args.Length < 6)
							{
								Log.WriteLog("Error initializing process \"" + strType + "\", " + e.Args.Length + " is too few command line args");
								ErrorHandler.ExitWithReturnCode(null, ErrorHandler.ERROR_INVALID_PARAMETER);
							}
							if (e.Args[2] != "buffer_size" || e.Args[4] != "flags")
							{
								Log.WriteLog("Error initializing process \"" + strType + "\", buffer_size and flags params are required.");
								ErrorHandler.ExitWithReturnCode(null, ErrorHandler.ERROR_INVALID_PARAMETER);
							}
							if (m_residentProcess == null)
							{
								m_residentProcess = new ResidentUserProcess();
							}
							// A value that fails to parse leaves 0 instead of stopping startup, so
							// buffer_size abc runs with a buffer size of 0.
							int bufferSize = 0;
							int.TryParse(e.Args[3], out bufferSize);
							Int32 flags = 0;
							Int32.TryParse(e.Args[5], out flags);

							m_residentProcess.AddSubscriber("app_download_progress", new DownloadUserNotificationManager(m_residentProcess));

							// With explicit shutdown the process keeps running while no window is
							// open, which this path relies on since it creates none.
							Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

							m_residentProcess.Run(e.Args[1].ToLower(), bufferSize, (UInt32)flags);
							break;
						}
						default:
							Log.WriteLog("Error initializing process due to unknown type \"" + strType + "\"");
							ErrorHandler.ExitWithReturnCode(null, ErrorHandler.ERROR_INVALID_PARAMETER);
							break;
					} 
                    if (window != null) {
                        // Setting Topmost around Show raises the new window above the others once,
                        // then lets it behave as a normal window.
                        window.Topmost = true;
                        window.Show();
                        window.Topmost = false;
                    }
                }
                else {
                    ErrorHandler.ExitWithReturnCode(null, ErrorHandler.ERROR_INVALID_PARAMETER);
                }
		    }
		    catch (Exception r)
		    {
				// Exceptions thrown anywhere during startup, including JSON parsing and integer
				// parsing in SearchOnDemandInJson, end up here and exit with ERROR_INTERNAL_ERROR.
				Log.WriteLog("Error initializing process: " + r.Message);
				Log.WriteLog(r.StackTrace);
				ErrorHandler.ExitWithReturnCode(null, ErrorHandler.ERROR_INTERNAL_ERROR);
		    }
		}


		protected override void OnExit(ExitEventArgs e)
		{
		}


		/// <summary>
		/// Takes the arguments after the type: the session id, a true/false launch flag and the
		/// JSON file path. Boolean.TryParse accepts those words in any case, such as True. Each
		/// failed check exits without returning, so the later steps see validated values.
		/// </summary>
		protected void SvSelectOnStartup(StartupEventArgs e, String[] args)
		{
			// You should get 3 arguments, sessionId, launchApp flag and JSON file path
			if (args.Length >= 3)
			{
				sessionId = args[0];

				Boolean bFlag = false;
				if(!Boolean.TryParse(args[1], out bFlag))
				{
					Log.WriteLog("Second parameter should have been true or false instead of: " + args[1]);
					Environment.ExitCode = ErrorHandler.ERROR_INVALID_PARAMETER;
					ErrorHandler.ExitWithReturnCode(null, ErrorHandler.ERROR_INVALID_PARAMETER);
				}
				bLaunchApp = bFlag;

				strJsonFilePath = args[2];

				if(!File.Exists(strJsonFilePath))
				{
					Log.WriteLog("The input file was not found: " + new PathHashedSecureString(strJsonFilePath));
					ErrorHandler.ExitWithReturnCode(null, ErrorHandler.ERROR_FILE_NOT_FOUND);
				}
				string jsonContent = File.ReadAllText(strJsonFilePath);

				// Invalid JSON makes Deserialize throw. Case-insensitive names let a key such as
				// App_Product_Guid bind to app_product_guid.
				JsonSerializerOptions options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
				this.oPackagesData = JsonSerializer.Deserialize<CAppOptInPackages>(jsonContent, options);

				
				// A file holding just null deserialises to null, which logs the raw content and
				// exits with ERROR_INVALID_PARAMETER.
				if (this.oPackagesData != null)
				{
					// For session 2 and product guid G, this gives ...\PackageData\2\G.
					String strPackageDataPath = $"{strProgramDataPackage}\\{args[0]}\\{oPackagesData.app_product_guid}";

					// Every package is searched for the same launch_path, so a package whose file
					// lacks that shortcut gets an empty name and an empty icon.
					foreach (CAppOptInPackage cPackage in this.oPackagesData.packages)
					{
						(String strAppName, String strIconPath) = SearchOnDemandInJson(oPackagesData.launch_path, cPackage.guid, strPackageDataPath);
						// The icon is overwritten even when empty, while display_app_name keeps
						// its deserialised value unless a name was found.
						cPackage.icon = strIconPath;
						if (strAppName.Length != 0)
						{
							cPackage.display_app_name = strAppName;
						}
						cPackage.display_name = cPackage.name;

                    }
				}
				else {
					Log.WriteLog($"No package information in the json file. [{new PathHashedSecureString(strJsonFilePath)}]");
					Log.WriteLog($"Json file content. [{jsonContent}]");
	                Environment.ExitCode = ErrorHandler.ERROR_INVALID_PARAMETER;
	                ErrorHandler.ExitWithReturnCode(null, ErrorHandler.ERROR_INVALID_PARAMETER);
				}
			}
			else {
                Log.WriteLog("Not enough arguments");
				ErrorHandler.ExitWithReturnCode(null, ErrorHandler.ERROR_INVALID_PARAMETER);
            }
		}
		/// <summary>
		/// Finds the shortcut whose path matches strLaunchPath in one package's JSON file, and
		/// returns that shortcut's name and its icon's data string. A missing input, a missing file
		/// or missing structure gives both values empty. A failure after the name is known returns
		/// the name with an empty icon.
		/// </summary>
		private (String, String) SearchOnDemandInJson(string strLaunchPath, String strPackageID, String strPackageDataPath)
		{
			if (string.IsNullOrEmpty(strLaunchPath))
			{
				Log.WriteLog("Error: The launch path is null or empty. ");
				return ("", "");
			}
			if (string.IsNullOrEmpty(strPackageID))
			{
				Log.WriteLog("Error: The package ID is null or empty. ");
				return ("", "");
			}
			if (string.IsNullOrEmpty(strPackageDataPath))
			{
				Log.WriteLog("Error: The package data path is null or empty. ");
				return ("", "");
			}
			// 1. get properties to access json structure for target bundle
			String strPackageDataFile = $"{strPackageDataPath}\\{strPackageID}\\{strPackageID.Substring(1, strPackageID.Length-2)}.json";
			if (!File.Exists(strPackageDataFile))
			{
				Log.WriteLog($"Package-specific json file was not found (this may be harmless): {strPackageDataFile}");
				return ("", "");
			}
			using JsonDocument oDoc = JsonDocument.Parse(File.ReadAllText(strPackageDataFile));
			JsonElement oPackageRoot = oDoc.RootElement;
			// Only one app bundle per package supported for now.
			// If AppBundle Root Node exists, use it to get the properties
			JsonElement oOnDemandData;
			JsonElement cShortCuts; // JSON element to get the properties
			JsonElement oIcons;
			// Stays default unless the appstack layout is found; bIconIndexExists records which
			// layout applies.
			JsonElement oIconIndices = default(JsonElement);
			bool bIconIndexExists = false;
			JsonElement oAppStack;
			// Two layouts are read. Without appstack, shortcuts and an icons array sit in the root
			// on_demand_data. With it, shortcuts and icon_indices sit in
			// appstack.applicationBundles.applicationBundle0.on_demand_data, and icons is an
			// object in appstack keyed by name.
			if (!oPackageRoot.TryGetProperty("appstack", out oAppStack))
			{
				Log.WriteLog($"The appstack property was not found in the json file: {strPackageDataFile}");
				// Older versions of the agent do not put the on_demand_data in the appstack.
				if (!oPackageRoot.TryGetProperty("on_demand_data", out oOnDemandData))
				{
					Log.WriteLog($"Error: The applicationBundles property was not found in the json file: {strPackageDataFile}");
					return ("", "");
				}

				if (!oOnDemandData.TryGetProperty("shortcuts", out cShortCuts))
				{
					Log.WriteLog($"Error: The shortcuts property was not found in the json file: {strPackageDataFile}");
					return ("", "");
				}
				if (!oOnDemandData.TryGetProperty("icons", out oIcons))
				{
					Log.WriteLog($"Error: The icons property was not found in the json file: {strPackageDataFile}");
					return ("", "");
				}
			}
			else {  // If appstack exists. It works for newer agents.
				JsonElement oApplicationBundles;
				if (!oAppStack.TryGetProperty("applicationBundles", out oApplicationBundles))
				{
					Log.WriteLog($"Error: The application_bundles property was not found in the json file: {strPackageDataFile}");
					return ("", "");
				}
				JsonElement oApplicationBundle0;
				if (!oApplicationBundles.TryGetProperty("applicationBundle0", out oApplicationBundle0))
				{
					Log.WriteLog($"Error: The applicationBundle0 property was not found in the json file: {strPackageDataFile}");
					return ("", "");
				}
				if(!oApplicationBundle0.TryGetProperty("on_demand_data", out oOnDemandData))
				{
					Log.WriteLog($"Error: The on_demand_data property was not found in the json file: {strPackageDataFile}");
					return ("", "");
				}
				if(!oOnDemandData.TryGetProperty("shortcuts", out cShortCuts))
				{
					Log.WriteLog($"Error: The shortcuts property was not found in the json file: {strPackageDataFile}");
					return ("", "");
				}
				if (!oOnDemandData.TryGetProperty("icon_indices", out oIconIndices))
				{
					Log.WriteLog($"Error: The icon_indices property was not found in the json file: {strPackageDataFile}");
					return ("", "");
				}
				bIconIndexExists = true;
				if (!oAppStack.TryGetProperty("icons", out oIcons))
				{
					Log.WriteLog($"Error: The icons property was not found in the json file: {strPackageDataFile}");
					return ("", "");
				}
			}

			// 2. Find launchPath for selected application
			foreach (JsonElement oShortCutElement in cShortCuts.EnumerateArray())
			{
				JsonElement oPathElement;
				// "path" is the name of the property, not the path.
				if (!oShortCutElement.TryGetProperty("path", out oPathElement))
				{
					Log.WriteLog($"Error: The path property was not found in the json file: {strPackageDataFile}");
					continue;
				}
				String strPath = oPathElement.GetString();
				// Paths compare ordinally, ignoring case, and the first matching shortcut decides
				// the result; later matches are never read.
				if (0 == String.Compare(strPath, strLaunchPath, StringComparison.OrdinalIgnoreCase))
				{
					JsonElement oNameElement;
					if (!oShortCutElement.TryGetProperty("name", out oNameElement))
					{
						Log.WriteLog($"Error: The name property was not found in the json file: {strPackageDataFile}");
						// With no name, the matched path comes back in the name slot, and
						// SvSelectOnStartup then uses it as display_app_name.
						return (strPath, "");
					}
					String strAppName = oNameElement.GetString();

					// Find ICON that matches the shortcut
					JsonElement iconIndexElement;
					if (!oShortCutElement.TryGetProperty("iconIndex", out iconIndexElement))
					{
						Log.WriteLog($"Error: The iconIndex property was not found in the json file: {strPackageDataFile}");
						return (strAppName, "");
					}
					// iconIndex is stored as a string; Int32.Parse throws on non-numeric text, and
					// that exception propagates up to the catch in OnStartup.
					Int32 iShortCutIconIndex = Int32.Parse(iconIndexElement.GetString());

					// look up the icon index and the non_msix.target_app index, possibly none.
					Int32 iActualIconIndex = -1;
					bool b1IndirectionToApp = false;
					// An index past the end of icon_indices, or of icons in the older layout, is
					// treated as a reference through the shortcut's target_app. That target_app
					// picks an entry of the root non_msix.target_apps, whose app_icon gives the
					// real index.
					if (bIconIndexExists)
					{
						if (iShortCutIconIndex >= oIconIndices.GetArrayLength())
						{
							b1IndirectionToApp = true;
						}
					} else {
						if (iShortCutIconIndex >= oIcons.GetArrayLength())  
						{
							b1IndirectionToApp = true;
						}
					}
					if (b1IndirectionToApp) {				
						JsonElement oTargetAppElement;
						if (!oShortCutElement.TryGetProperty("target_app", out oTargetAppElement))
						{
							Log.WriteLog($"Error: The target_app property was not found in the json file: {strPackageDataFile}");
							return (strAppName, "");
						}
						iActualIconIndex = oTargetAppElement.GetInt32();
						JsonElement nonMsixElement;
						if (!oDoc.RootElement.TryGetProperty("non_msix", out nonMsixElement))
						{
							Log.WriteLog($"Error: The non_msix property was not found in the json file: {strPackageDataFile}");
							return (strAppName, "");
						}

						JsonElement targetAppsArray;
						if (!nonMsixElement.TryGetProperty("target_apps", out targetAppsArray))
						{
							Log.WriteLog($"Error: The target_apps property was not found in the json file: {strPackageDataFile}");
							return (strAppName, "");
						}
						if (iActualIconIndex < 0 || iActualIconIndex >= targetAppsArray.GetArrayLength())
						{
							Log.WriteLog($"Error: The target_app index is out of bounds: {iActualIconIndex} in the json file: {strPackageDataFile}");
							return (strAppName, "");
						}

						JsonElement appIconElement;
						if (!targetAppsArray[iActualIconIndex].TryGetProperty("app_icon", out appIconElement))
						{
							Log.WriteLog($"Error: The app_icon property was not found in the target_app: {strPackageDataFile}");
							return (strAppName, "");
						}
						// Example: with three icons and iconIndex 5, target_app 1 selects
						// target_apps[1], and its app_icon "2" becomes the index used below.
						iShortCutIconIndex = Int32.Parse(appIconElement.GetString());
					}

					// look up actual icon index in icons
					JsonElement oDataElement;
					// In the appstack layout the index picks an entry of icon_indices whose text
					// forms the key, so icon_indices[2] = "7" reads icons.icon7.data; the older
					// layout reads icons[2].data directly.
					if (bIconIndexExists)
					{
						// data, index applied
						String strIconIndex = $"icon{oIconIndices[iShortCutIconIndex].GetString()}";
						JsonElement oIconElement;
						if (!oIcons.TryGetProperty(strIconIndex, out oIconElement))
						{
							Log.WriteLog($"Error: The original icon index was not found in the icons property: {strPackageDataFile}");
							return (strAppName, "");
						}

						if (!oIconElement.TryGetProperty("data", out oDataElement))
						{
							Log.WriteLog($"Error: The data property was not found in the original icon index: {strPackageDataFile}");
							return (strAppName, "");
						}
					}
					else {
						// data, index is an index
						if (!oIcons[iShortCutIconIndex].TryGetProperty("data", out oDataElement))
						{
							Log.WriteLog($"Error: The data property was not found in the original icon index: {strPackageDataFile}");
							return (strAppName, "");
						}
					}
					// Return App name and icon path
					String strIconData = oDataElement.GetString();
					return (strAppName, strIconData);
				}
			}
			// Reached only when no shortcut path matched strLaunchPath; shortcuts without a path
			// property were skipped above.
			Log.WriteLog($"Error: Failed to find [{new PathHashedSecureString(strLaunchPath)}] in the json [{strPackageDataFile}]");

			return ("", "");
		}
	}
}
