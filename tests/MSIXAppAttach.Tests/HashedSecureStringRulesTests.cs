/*
 * Checks how the agent's log-masking string types replace server names and user folder names with
 * hashes while PII logging is off. PIILoggingOff is an xUnit class fixture. Its constructor edits
 * a MonoRun copy of the registry tree and points MONO_REGISTRY_PATH and SVAGENT at it in this
 * process, and Dispose deletes that copy. Every expected string is built with Hash, so the tests
 * never depend on fixed hex text.
 */
using System;
using System.IO;
using System.IO.Hashing;
using System.Text;
using AppVolumes.Common.Logging;
using Xunit;

namespace Tests
{
    // The agent's settings with PII logging off, set before the logging library first reads them.
    public sealed class PIILoggingOff : IDisposable
    {
        /// <summary>
        /// Owns the temporary folder holding the copied registry tree; it lives as long as the
        /// fixture, so the environment variables set below keep naming files that exist.
        /// </summary>
        private readonly MonoRun m_run = new MonoRun();

        /// <summary>
        /// Takes the run as a parameter because MSIXAppAttachTests also calls it on a run of its
        /// own, not only on this fixture's run.
        /// </summary>
        public static void Apply(MonoRun run)
        {
            var strSettings = Path.Combine(run.Folder, "registry/LocalMachine/system/currentcontrolset/services/svservice/parameters/logsettings/values.xml");
            // The match spans the value name, a newline, the type attribute and the value 1, laid
            // out exactly as in the copied values.xml; if the layout differs, Replace finds
            // nothing and the setting stays unchanged with no error.
            File.WriteAllText(strSettings, File.ReadAllText(strSettings).Replace("\"EnablePIILogging\"\ntype=\"int\">1<", "\"EnablePIILogging\"\ntype=\"int\">0<"));
        }

        public PIILoggingOff()
        {
            Apply(m_run);
            // Set in this test process itself, because the masking types are called in-process
            // here; MonoRun.Start sets these variables only for the child process it starts.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(m_run.Folder, "registry"));
            Environment.SetEnvironmentVariable("SVAGENT", AppDomain.CurrentDomain.BaseDirectory);
        }

        public void Dispose()
        {
            m_run.Dispose();
        }
    }

    /// <summary>
    /// IClassFixture makes xUnit build one PIILoggingOff before the first test of this class and
    /// dispose it after the last one.
    /// </summary>
    public class HashedSecureStringRulesTests : IClassFixture<PIILoggingOff>
    {
        // The agent's XXH3 hash of a name, computed here without the agent's library.
        internal static string Hash(string strText)
        {
            // Lowercases the text first, so differently cased names give the same hash, then
            // hashes the UTF-16LE bytes and prints the 64-bit value as uppercase hex without
            // leading zeros.
            return XxHash3.HashToUInt64(Encoding.Unicode.GetBytes(strText.ToLowerInvariant())).ToString("X");
        }

        [Fact]
        public void PathsHashTheServerOrTheUserButNotPublic()
        {
            Assert.Equal(Hash("alice"), new HashedSecureString("Alice").ToString());
            // For a UNC path, only the server part after the two backslashes is hashed, whether it
            // is an address or a host name; the share and the rest of the path stay readable.
            Assert.Equal(@"\\" + Hash("10.1.2.3") + @"\share\app", new PathHashedSecureString(@"\\10.1.2.3\share\app").ToString());
            Assert.Equal(@"\\" + Hash("files.corp.example") + @"\share", new PathHashedSecureString(@"\\files.corp.example\share").ToString());
            // The folder that follows Users is hashed, except Public on the next line; a path with
            // neither a server nor a user part is left unchanged.
            Assert.Equal(@"C:\Users\" + Hash("alice") + @"\AppData", new PathHashedSecureString(@"C:\Users\alice\AppData").ToString());
            Assert.Equal(@"C:\Users\Public\Desktop", new PathHashedSecureString(@"C:\Users\Public\Desktop").ToString());
            Assert.Equal(@"D:\apps\a.vhd", new PathHashedSecureString(@"D:\apps\a.vhd").ToString());
        }

        [Fact]
        public void ExceptionTextsHashTheServerOrTheUserWithinTheText()
        {
            // In free exception text, the server or user segment is found and hashed in place, and
            // the surrounding words and quotes are kept.
            Assert.Equal(@"Could not find file '\\" + Hash("10.1.2.3") + @"\share\a.vhd'.", new ExceptionHashedSecureString(@"Could not find file '\\10.1.2.3\share\a.vhd'.").ToString());
            Assert.Equal(@"Access denied: \\" + Hash("fileserver") + @"\share\a.vhd", new ExceptionHashedSecureString(@"Access denied: \\fileserver\share\a.vhd").ToString());
            Assert.Equal(@"Access to the path 'C:\Users\" + Hash("bob") + @"\x' is denied.", new ExceptionHashedSecureString(@"Access to the path 'C:\Users\bob\x' is denied.").ToString());
            Assert.Equal(@"Access to the path 'C:\Users\Public\x' is denied.", new ExceptionHashedSecureString(@"Access to the path 'C:\Users\Public\x' is denied.").ToString());
            // Every path in a single message is hashed: two servers and one user in this case.
            Assert.Equal(@"Copy of '\\" + Hash("10.1.2.3") + @"\a.vhd' to '\\" + Hash("10.1.2.4") + @"\b.vhd' by C:\Users\" + Hash("bob") + @"\x failed.",
                new ExceptionHashedSecureString(@"Copy of '\\10.1.2.3\a.vhd' to '\\10.1.2.4\b.vhd' by C:\Users\bob\x failed.").ToString());
        }

        [Fact]
        public void AvSpecJsonHashesItsPathAndPathsValues()
        {
            // Only the string values of the path and paths keys are masked; a path-like value
            // under another key, name here, is left as it is. Backslashes appear doubled because
            // of JSON escaping.
            var strJson = @"{""path"" : ""\\\\fileserver\\share\\apps"", ""paths"": [""C:\\Users\\carol\\a"", ""C:\\Users\\Public\\b""], ""name"": ""C:\\Users\\dave""}";

            Assert.Equal(@"{""path"" : ""\\\\" + Hash("fileserver") + @"\\share\\apps"", ""paths"": [""C:\\Users\\" + Hash("carol") + @"\\a"", ""C:\\Users\\Public\\b""], ""name"": ""C:\\Users\\dave""}",
                new AvSpecHashedSecureString(strJson).ToString());
            // Empty strings under path and paths stay empty, and a Users path that ends at the
            // user segment still has that segment hashed.
            Assert.Equal(@"{""path"" : """", ""paths"": ["""", ""C:\\Users\\" + Hash("carol") + @"""]}", new AvSpecHashedSecureString(@"{""path"" : """", ""paths"": ["""", ""C:\\Users\\carol""]}").ToString());
        }
    }
}
