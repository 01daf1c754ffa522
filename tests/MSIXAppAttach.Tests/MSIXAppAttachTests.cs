/*
 * Runs MSIXAppAttach.exe under Mono through MonoRun with the stage, deregister and destage
 * operations, and checks its exit codes and the lines it writes to its log. Each test creates its
 * package folders inside its own run's temporary folder, so runs share no state. Within one run, a
 * package staged by one Start call is seen by later calls. The last test reuses
 * PIILoggingOff.Apply on its own run to check the logged path, and then runs again without SVAGENT
 * set.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    public class MSIXAppAttachTests
    {
        /// <summary>
        /// Read through MonoRun.ReadFile, which returns an empty string when the program wrote no
        /// log.
        /// </summary>
        const string strLog = @"\Logs\MSIXAppAttach.log";

        /// <summary>
        /// Creates packages/&lt;full name&gt; under the run folder, with a minimal AppxManifest.xml
        /// unless bWithManifest is false, and returns its path for use as the stage argument.
        /// </summary>
        static string PackageFolder(MonoRun run, string strFullName, bool bWithManifest = true)
        {
            var strFolder = Path.Combine(run.Folder, "packages", strFullName);
            Directory.CreateDirectory(strFolder);
            if (bWithManifest)
            {
                File.WriteAllText(Path.Combine(strFolder, "AppxManifest.xml"), "<Package/>");
            }
            return strFolder;
        }

        [Fact]
        public void StageLogsAndSucceeds()
        {
            using (var run = new MonoRun())
            {
                var strFolder = PackageFolder(run, "Contoso.Editor_1.0.0.0_x64__8wekyb3d8bbwe");

                // Item1 of the result from Start is the process exit code; Item2, the standard
                // output, is not checked here.
                Assert.Equal(0, run.Start("MSIXAppAttach.exe", "stage", strFolder).Item1);

                var log = run.ReadFile(strLog);
                Assert.Contains("Staging an MSIX package: [" + strFolder + "]", log);
                Assert.Contains("Stage succeeded: [" + strFolder + "]", log);
            }
        }

        [Fact]
        public void StageOfAFolderWithoutPackageFailsWithTheErrorsHResult()
        {
            using (var run = new MonoRun())
            {
                // One folder exists but has no manifest, and the other does not exist at all, so
                // the two stage calls fail with different exit codes.
                var strEmpty = PackageFolder(run, "Empty", bWithManifest: false);
                var strMissing = Path.Combine(run.Folder, "Missing");

                // Linux keeps the low byte of the exit code: 0x80070002 and 0x80070003.
                Assert.Equal(0x02, run.Start("MSIXAppAttach.exe", "stage", strEmpty).Item1);
                Assert.Equal(0x03, run.Start("MSIXAppAttach.exe", "stage", strMissing).Item1);

                var log = run.ReadFile(strLog);
                // Both failures are logged, and the folder without a manifest also gets its error
                // text.
                Assert.Contains("Stage failed: [" + strEmpty + "].", log);
                Assert.Contains("Error text:The package folder holds no AppxManifest.xml.", log);
                Assert.Contains("Stage failed: [" + strMissing + "].", log);
                Assert.DoesNotContain("Stage succeeded", log);
            }
        }

        [Fact]
        public void DeregisterAndDestageRemoveAStagedPackage_AnUnknownOneFails()
        {
            using (var run = new MonoRun())
            {
                const string strName = "Contoso.Editor_1.0.0.0_x64__8wekyb3d8bbwe";
                // Staged first so that deregister and destage have a known package to act on; the
                // exit code of this call is not checked.
                run.Start("MSIXAppAttach.exe", "stage", PackageFolder(run, strName));

                Assert.Equal(0, run.Start("MSIXAppAttach.exe", "deregister", strName).Item1);
                Assert.Equal(0, run.Start("MSIXAppAttach.exe", "destage", strName).Item1);
                // 0x80073CF1, its low byte kept by Linux.
                Assert.Equal(0xF1, run.Start("MSIXAppAttach.exe", "destage", strName).Item1);
                // An unknown name makes deregister fail with the same code as a second destage of
                // a package that was already removed.
                Assert.Equal(0xF1, run.Start("MSIXAppAttach.exe", "deregister", "Unknown").Item1);

                var log = run.ReadFile(strLog);
                Assert.Contains("de-Registering an MSIX package: [" + strName + "]", log);
                Assert.Contains("de-staging an MSIX package: [" + strName + "]", log);
                // Splitting the log on the success line counts how often it appears: once for
                // deregister and once for the first destage, which gives three pieces and a count
                // of 2.
                Assert.Equal(2, log.Split(new[] { "Removal succeeded: [" + strName + "]" }, StringSplitOptions.None).Length - 1);
                Assert.Contains("Removal failed: [" + strName + "].", log);
                Assert.Contains("Removal failed: [Unknown].", log);
            }
        }

        [Fact]
        public void WrongArgumentCountExits160WithoutLog_UnknownOperationIsLogged()
        {
            using (var run = new MonoRun())
            {
                // With one argument missing or one too many, the exit code is 160 and no log file
                // is created, so ReadFile returns an empty string.
                Assert.Equal(160, run.Start("MSIXAppAttach.exe", "stage").Item1);
                Assert.Equal(160, run.Start("MSIXAppAttach.exe", "stage", "a", "b").Item1);
                Assert.Equal("", run.ReadFile(strLog));

                // The right argument count with an unknown operation name also exits with 160, but
                // this time a log line is written.
                Assert.Equal(160, run.Start("MSIXAppAttach.exe", "foo", "x").Item1);
                Assert.Contains("] unknown operation", run.ReadFile(strLog));
            }
        }

        [Fact]
        public void WithPIILoggingOffTheServerNameIsLoggedAsItsHash()
        {
            using (var run = new MonoRun())
            {
                // Edits this run's own registry copy, because Start passes this run's
                // MONO_REGISTRY_PATH to the child process, not the fixture's.
                PIILoggingOff.Apply(run);

                run.Start("MSIXAppAttach.exe", "stage", @"\\fileserver\share\pkg");

                var log = run.ReadFile(strLog);
                Assert.Contains(@"Staging an MSIX package: [\\" + HashedSecureStringRulesTests.Hash("fileserver") + @"\share\pkg]", log);
                // The plain server name must not appear anywhere in the log.
                Assert.DoesNotContain("fileserver", log);

                // Without the agent's folder there is no hash library: the server name is left out.
                run.AgentFolder = null;
                // This call exits with the same code as staging a missing folder, and the path it
                // logs has an empty server part.
                Assert.Equal(0x03, run.Start("MSIXAppAttach.exe", "stage", @"\\fileserver\share\pkg").Item1);
                Assert.Contains(@"Staging an MSIX package: [\\\share\pkg]", run.ReadFile(strLog));
            }
        }
    }
}
