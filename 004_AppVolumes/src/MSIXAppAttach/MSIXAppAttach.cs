/*
 * Command-line helper that stages, registers, deregisters or destages an MSIX package through the
 * Windows PackageManager, given an operation keyword and a package path or name. Main first opens
 * a shared log file beside the svservice executable and then dispatches to one operation method.
 * Each operation starts an asynchronous deployment call, blocks until its Completed handler
 * signals, logs the outcome and returns 0 or the operation's HResult, which becomes the exit code.
 * Log lines from concurrent instances are serialized by a named mutex.
 */
using System;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using Windows.Management;
using Windows.Management.Deployment;
using Windows.Foundation;

namespace MSIXAppAttach
{
    /// <summary>
    /// All members are static: LogInitialize sets SessionId, fs, swLog and mutexLog, and WriteLog
    /// reads them, so logging must be set up before any operation runs.
    /// </summary>
    class MSIXAppAttach
    {
        static int SessionId;

        const int MILLISECONDS_200 = 200;
        /// <summary>
        /// Win32 error codes used as exit codes: 2 when the service key is absent, 160 for a wrong
        /// argument count or an unknown operation.
        /// </summary>
        const int ERROR_SUCCESS = 0;
        const int ERROR_FILE_NOT_FOUND = 2;
        const int ERROR_BAD_ARGUMENTS = 160;

        private static PackageManager packageManager = new PackageManager();

        private static FileStream fs = null;
        private static StreamWriter swLog = null;
        private static Mutex mutexLog = null;

        /// <summary>
        /// packagePath must be an absolute path or URI, as the Uri constructor requires; the
        /// package is staged with StageInPlace and no dependency packages.
        /// </summary>
        private static int StagePackage(string packagePath)
        {
            int idVal = 0;

            Uri packageUri = new Uri(packagePath);
            IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> deploymentOperation =
                packageManager.StagePackageAsync(
                    packageUri,
                    null,
                    DeploymentOptions.StageInPlace);

            // The handler only signals the event, and WaitOne has no timeout, so the process waits
            // as long as the deployment takes.
            var opCompletedEvent = new ManualResetEvent(false);
            deploymentOperation.Completed =
                delegate (IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> depProgress, AsyncStatus status)
                {
                    opCompletedEvent.Set();
                };

            opCompletedEvent.WaitOne();

            // Error, Canceled and any other non-completed status return the HResult of ErrorCode;
            // only Completed leaves the result at 0, and for Error, GetResults supplies the logged
            // ErrorText.
            if (deploymentOperation.Status == AsyncStatus.Error)
            {
                DeploymentResult deploymentResult = deploymentOperation.GetResults();
                idVal = deploymentOperation.ErrorCode.HResult;
                // string.Format calls ToString on the PathHashedSecureString, so user and host
                // names in the path are hashed when PII logging is off.
                WriteLog(string.Format("Stage failed: [{0}].\nError code:{1}\nError text:{2}", new AppVolumes.Common.Logging.PathHashedSecureString(packagePath), deploymentOperation.ErrorCode, deploymentResult.ErrorText));
            }
            else if (deploymentOperation.Status == AsyncStatus.Canceled)
            {
                WriteLog(string.Format("Stage canceled: [{0}]", new AppVolumes.Common.Logging.PathHashedSecureString(packagePath)));
                idVal = deploymentOperation.ErrorCode.HResult;
            }
            else if (deploymentOperation.Status == AsyncStatus.Completed)
            {
                WriteLog(string.Format("Stage succeeded: [{0}]", new AppVolumes.Common.Logging.PathHashedSecureString(packagePath)));
            }
            else
            {
                WriteLog(string.Format("Stage status unknown: [{0}]", new AppVolumes.Common.Logging.PathHashedSecureString(packagePath)));
                idVal = deploymentOperation.ErrorCode.HResult;
            }
            return idVal;
        }

        /// <summary>
        /// packageName must be the package's folder name under WindowsApps: Pkg_1.0_x64__id gives a
        /// URI for &lt;Program Files&gt;\WindowsApps\Pkg_1.0_x64__id\Appxmanifest.xml, and that
        /// manifest is registered.
        /// </summary>
        private static int RegisterPackage(string packageName)
        {
            int idVal = 0;

            Uri packageUri = new Uri(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + MSIXConstants.WindowsAppsFolder + packageName + MSIXConstants.AppxManifest);
            IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> deploymentOperation =
                packageManager.RegisterPackageAsync(
                    packageUri,
                    null,
                    DeploymentOptions.None);

            var opCompletedEvent = new ManualResetEvent(false);
            deploymentOperation.Completed =
                delegate (IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> depProgress, AsyncStatus status)
                {
                    opCompletedEvent.Set();
                };

            opCompletedEvent.WaitOne();

            if (deploymentOperation.Status == AsyncStatus.Error)
            {
                DeploymentResult deploymentResult = deploymentOperation.GetResults();
                idVal = deploymentOperation.ErrorCode.HResult;
                WriteLog(string.Format("Registration failed: [{0}].\nError code: {1}.\nError text: {2}.\n", packageName, deploymentOperation.ErrorCode, deploymentResult.ErrorText));
            }
            else if (deploymentOperation.Status == AsyncStatus.Canceled)
            {
                WriteLog(string.Format("Registration canceled: [{0}]", packageName));
                idVal = deploymentOperation.ErrorCode.HResult;
            }
            else if (deploymentOperation.Status == AsyncStatus.Completed)
            {
                WriteLog(string.Format("Registration succeeded: [{0}]", packageName));
            }
            else
            {
                WriteLog(string.Format("Registration status unknown: [{0}]", packageName));
                idVal = deploymentOperation.ErrorCode.HResult;
            }
            return idVal;
        }

        /// <summary>
        /// packageName is passed as the package full name; deregister (true) keeps roamable app
        /// data, and destage (false) removes the package for all users.
        /// </summary>
        private static int RemovePackage(bool bCurrentUser, string packageName)
        {
            int idVal = 0;

            RemovalOptions removalOptions = RemovalOptions.RemoveForAllUsers;
            if (bCurrentUser)
            {
                removalOptions = RemovalOptions.PreserveRoamableApplicationData;
            }

            IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> deploymentOperation =
                packageManager.RemovePackageAsync(packageName, removalOptions);

            var opCompletedEvent = new ManualResetEvent(false);
            deploymentOperation.Completed =
                delegate (IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> depProgress, AsyncStatus status)
                {
                    opCompletedEvent.Set();
                };

            opCompletedEvent.WaitOne();

            if (deploymentOperation.Status == AsyncStatus.Error)
            {
                DeploymentResult deploymentResult = deploymentOperation.GetResults();
                idVal = deploymentOperation.ErrorCode.HResult;
                WriteLog(string.Format("Removal failed: [{0}].\nError code: {1}.\nError text: {2}.\n", packageName, deploymentOperation.ErrorCode, deploymentResult.ErrorText));
            }
            else if (deploymentOperation.Status == AsyncStatus.Canceled)
            {
                WriteLog(string.Format("Removal canceled: [{0}]", packageName));
                idVal = deploymentOperation.ErrorCode.HResult;
            }
            else if (deploymentOperation.Status == AsyncStatus.Completed)
            {
                WriteLog(string.Format("Removal succeeded: [{0}]", packageName));
            }
            else
            {
                WriteLog(string.Format("Removal status unknown: [{0}]", packageName));
                idVal = deploymentOperation.ErrorCode.HResult;
            }
            return idVal;
        }
        
        /// <summary>
        /// Puts the log in a Logs folder beside the svservice executable: an ImagePath of
        /// "C:\Agent\svc.exe" in quotes trims to C:\Agent\svc.exe and gives
        /// C:\Agent\Logs\MSIXAppAttach.log. Returns 2 when the service key is absent, since
        /// Registry.GetValue then returns null, and returns the HResult of any exception while
        /// opening the file or the mutex.
        /// </summary>
        private static int LogInitialize()
        {
            string sPath = (string)Registry.GetValue($@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\services\svservice", "ImagePath", "");
            if (sPath == null) { return ERROR_FILE_NOT_FOUND; }
            sPath = sPath.Trim('"', '\\');
            string logFileFolder = Path.GetDirectoryName(sPath) + $@"\Logs";
            // Runs outside the try, so a failure here propagates as an exception instead of a
            // return code.
            Directory.CreateDirectory(logFileFolder);
            string logFileFullPath = logFileFolder + $@"\{MSIXConstants.LogFile}";

            try {
                // Append mode with shared read/write access lets several instances hold the file
                // open at once; AutoFlush writes each line out before the mutex is released.
                fs = new FileStream(logFileFullPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                swLog = new StreamWriter(fs);
                swLog.AutoFlush = true;
                // Named and not owned on creation, so every instance that opens this name shares
                // one lock.
                mutexLog = new Mutex(false, "MSIXAppAttachLog");
            }
            catch (Exception ex)
            {
                return ex.HResult;
            }

            Process currentProcess = Process.GetCurrentProcess();
            SessionId = currentProcess.SessionId;

            return ERROR_SUCCESS;
        }

        /// <summary>
        /// Drops the line when the log level is 0, when LogInitialize has not created the mutex, or
        /// when the mutex is not acquired within 200 ms.
        /// </summary>
        private static void WriteLog(string sText)
        {
            if (AppVolumes.Common.Logging.GlobalLogSettings.nLogLevel == 0)
            {
                return;
            }

            if (null == mutexLog)
            {
                return;
            }

            if (mutexLog.WaitOne(MILLISECONDS_200))
            {
                // Another instance may have appended since this stream last wrote, so the position
                // moves to the current end before writing.
                fs.Seek(0, SeekOrigin.End);

                DateTime currentTime = DateTime.UtcNow;

                if(swLog != null) 
                { 
                    swLog.WriteLine("[{0:yyyy-MM-dd HH:mm:ss.fff} UTC] [SessionId: {1}] {2}", currentTime, SessionId, sText); 
                }
                mutexLog.ReleaseMutex();
            }
        }

        /// <summary>
        /// args[0] is the operation, compared case-sensitively with the MSIXConstants keywords;
        /// args[1] is a package path for stage and a package name for the other operations.
        /// </summary>
        static int Main(string[] args)
        {
            int idVal = 0;

            if (args.Length != 2)
            {
                // Returns before the log is opened, so a wrong argument count leaves no log entry.
                return ERROR_BAD_ARGUMENTS;
            }

            idVal = LogInitialize();
            if (idVal != 0)
            {
                return idVal;
            }


            if (args[0].Equals(MSIXConstants.opStage))
            {
                // Only the stage path is hashed; names for the other operations are logged as
                // given.
                WriteLog(string.Format("Staging an MSIX package: [{0}]", new AppVolumes.Common.Logging.PathHashedSecureString(args[1])));
                idVal = StagePackage(args[1]);
            }
            else if (args[0].Equals(MSIXConstants.opRegister))
            {
                WriteLog(string.Format("Registering an MSIX package: [{0}]", args[1]));
                idVal = RegisterPackage(args[1]);
            }
            else if (args[0].Equals(MSIXConstants.opDeRegister))
            {
                WriteLog(string.Format("de-Registering an MSIX package: [{0}]", args[1]));
                idVal = RemovePackage(true, args[1]);
            }
            else if (args[0].Equals(MSIXConstants.opDeStage))
            {
                WriteLog(string.Format("de-staging an MSIX package: [{0}]", args[1]));
                idVal = RemovePackage(false, args[1]);
            }
            else
            {
                WriteLog("unknown operation");
                idVal = ERROR_BAD_ARGUMENTS;
            }

            // Closing the writer also closes fs, and the second Close then has no effect.
            if (swLog != null) { swLog.Close(); }
            if (fs != null) { fs.Close();  }

            return idVal;
        }
    }

    /// <summary>
    /// Operation keywords must match args[0] exactly; the folder and manifest constants carry their
    /// own backslashes, so RegisterPackage can join them by plain concatenation.
    /// </summary>
    static class MSIXConstants
    {
        public const string LogFile = "MSIXAppAttach.log";
        public const string AppxManifest = "\\Appxmanifest.xml";
        public const string WindowsAppsFolder = "\\WindowsApps\\";

        public const string opStage = "stage";
        public const string opRegister = "register";
        public const string opDeRegister = "deregister";
        public const string opDeStage = "destage";
    }
}
