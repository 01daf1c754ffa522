// Stand-in for the Windows package deployment service (Windows.Management.Deployment), with only
// the members that MSIXAppAttach calls. It keeps one file a package in a folder (WINDOWSAPPS_STANDIN,
// else <LocalApplicationData>/WindowsApps): the file's name is the package's full name, which is the
// name of the folder it was staged from, and the file holds "Staged" or "Registered".
// It fails, as the service does, on a folder without a manifest and on a package that it does not know.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Windows.Foundation;

namespace Windows.Management.Deployment
{
    public enum DeploymentOptions
    {
        None,
        StageInPlace
    }

    public enum RemovalOptions
    {
        PreserveRoamableApplicationData,
        RemoveForAllUsers
    }

    /// <summary>
    /// Empty in this stub, unlike the Windows struct, which carries a state and a percentage.
    /// </summary>
    public struct DeploymentProgress
    {
    }

    public class DeploymentResult
    {
        internal DeploymentResult(string strErrorText)
        {
            ErrorText = strErrorText;
        }

        public string ErrorText { get; }
    }

    public class PackageManager
    {
        const int E_PATH_NOT_FOUND = unchecked((int)0x80070003);
        const int E_FILE_NOT_FOUND = unchecked((int)0x80070002);
        const int E_PACKAGE_NOT_FOUND = unchecked((int)0x80073CF1);

        const string strStaged = "Staged";
        const string strRegistered = "Registered";

        private static string StoreFolder
        {
            get
            {
                var strFolder = Environment.GetEnvironmentVariable("WINDOWSAPPS_STANDIN");
                if (string.IsNullOrEmpty(strFolder))
                {
                    strFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WindowsApps");
                }
                Directory.CreateDirectory(strFolder);
                return strFolder;
            }
        }

        /// <summary>
        /// The dependency URIs and the deployment options are ignored in this stub, so None and
        /// StageInPlace act alike; the Windows service uses both.
        /// </summary>
        public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> StagePackageAsync(
            Uri packageUri, IEnumerable<Uri> dependencyPackageUris, DeploymentOptions deploymentOptions)
        {
            return Run(() =>
            {
                var strFolder = packageUri.LocalPath;
                if (!Directory.Exists(strFolder))
                {
                    throw new COMException("The package folder was not found.", E_PATH_NOT_FOUND);
                }
                if (!Directory.GetFiles(strFolder).Any(f => string.Equals(Path.GetFileName(f), "AppxManifest.xml", StringComparison.OrdinalIgnoreCase)))
                {
                    throw new COMException("The package folder holds no AppxManifest.xml.", E_FILE_NOT_FOUND);
                }
                var strState = Path.Combine(StoreFolder, new DirectoryInfo(strFolder).Name);
                if (!File.Exists(strState))
                {
                    File.WriteAllText(strState, strStaged);
                }
            });
        }

        /// <summary>
        /// Here too the dependency URIs and the deployment options are ignored, unlike in the
        /// Windows service.
        /// </summary>
        public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> RegisterPackageAsync(
            Uri manifestUri, IEnumerable<Uri> dependencyPackageUris, DeploymentOptions deploymentOptions)
        {
            return Run(() =>
            {
                // The manifest lies in the folder named after the package.
                var strFullName = Uri.UnescapeDataString(manifestUri.Segments[manifestUri.Segments.Length - 2].TrimEnd('/'));
                File.WriteAllText(KnownPackage(strFullName), strRegistered);
            });
        }

        public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> RemovePackageAsync(
            string packageFullName, RemovalOptions removalOptions)
        {
            return Run(() =>
            {
                var strState = KnownPackage(packageFullName);
                if (removalOptions == RemovalOptions.RemoveForAllUsers)
                {
                    File.Delete(strState);
                }
                else
                {
                    File.WriteAllText(strState, strStaged);
                }
            });
        }

        private static string KnownPackage(string strFullName)
        {
            var strState = Path.Combine(StoreFolder, strFullName);
            if (!File.Exists(strState))
            {
                throw new COMException("The package " + strFullName + " was not found.", E_PACKAGE_NOT_FOUND);
            }
            return strState;
        }

        private static IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> Run(Action work)
        {
            return new AsyncOperationWithProgress<DeploymentResult, DeploymentProgress>(() =>
            {
                try
                {
                    work();
                    return Tuple.Create(new DeploymentResult(""), (Exception)null);
                }
                catch (Exception ex)
                {
                    return Tuple.Create(new DeploymentResult(ex.Message), ex);
                }
            });
        }
    }
}
