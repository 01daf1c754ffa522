using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Tests
{
    // Runs a console program of the project under Mono as a user starts it, in a folder of its own that
    // holds a copy of the agent's registry tree (stubs/registry) named in MONO_REGISTRY_PATH.
    public sealed class MonoRun : IDisposable
    {
        /// <summary>
        /// Each run gets a unique temp folder and its own copy of the registry files. Runs then
        /// never share or change the build's registry tree.
        /// </summary>
        public MonoRun()
        {
            Folder = Path.Combine(Path.GetTempPath(), "avtest-" + Guid.NewGuid().ToString("N"));
            var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry");
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // The + 1 skips the separator after the source folder, leaving the relative path.
                var target = Path.Combine(Folder, "registry", file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        public string Folder { get; }

        // What SVAGENT names: the folder of the agent's libs/XxHash3.dll; null leaves it unset.
        public string AgentFolder { get; set; } = AppDomain.CurrentDomain.BaseDirectory;

        public Tuple<int, string> Start(string exe, params string[] args)
        {
            // Single quotes keep each path or argument as one word for the shell-style command
            // line.
            var info = new ProcessStartInfo("mono", "'" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "' " + string.Join(" ", args.Select(a => "'" + a + "'")))
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
            // netsh's binding file and the WindowsApps folder point into the run's folder, so
            // bindings and packages stay per run.
            info.EnvironmentVariables["NETSH_SSLCERT_FILE"] = Path.Combine(Folder, "sslcert");
            info.EnvironmentVariables["WINDOWSAPPS_STANDIN"] = Path.Combine(Folder, "WindowsApps");
            // Removing SVAGENT first keeps a value inherited from this process out of the child,
            // which matters when AgentFolder is null.
            info.EnvironmentVariables.Remove("SVAGENT");
            if (AgentFolder != null)
            {
                info.EnvironmentVariables["SVAGENT"] = AgentFolder;
            }
            // The build output comes first on PATH, so programs the tools start are found there
            // before the system's.
            info.EnvironmentVariables["PATH"] = AppDomain.CurrentDomain.BaseDirectory + ":" + Environment.GetEnvironmentVariable("PATH");
            using (var process = Process.Start(info))
            {
                // Output is read to its end before WaitForExit, so a full stdout pipe cannot block
                // the child forever.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output);
            }
        }

        // The value's text in the copied registry tree, or null; keyPath as Mono stores it (lower case, '/').
        public string RegistryValue(string keyPath, string name)
        {
            var values = XDocument.Load(Path.Combine(Folder, "registry", "LocalMachine", keyPath, "values.xml"));
            return values.Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
        }

        public string ReadFile(string name)
        {
            var path = Path.Combine(Folder, name);
            // A file the program never wrote reads as "".
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public void Dispose()
        {
            // The recursive delete removes the registry copy, logs and every other file the run
            // created.
            Directory.Delete(Folder, true);
        }
    }
}
