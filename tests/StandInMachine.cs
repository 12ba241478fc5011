using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace ConfigRemoteMgmt.Tests
{
    /// <summary>
    /// A copy of stubs/machine on which ConfigRemoteMgmt.exe runs the way the README starts it,
    /// through stubs/run; its Mono registry files are read back here.
    /// </summary>
    sealed class StandInMachine : IDisposable
    {
        private static readonly string projectRoot = Metadata("ProjectRoot");
        private static readonly string exe = Path.Combine(projectRoot, "src", "bin", Metadata("Configuration"), "net48", "ConfigRemoteMgmt.exe");

        public readonly string Root = Path.Combine(Path.GetTempPath(), "machine-" + Guid.NewGuid().ToString("N"));
        public string Output { get; private set; }

        public StandInMachine()
        {
            var copy = Process.Start("cp", "-R '" + Path.Combine(projectRoot, "stubs", "machine") + "' '" + Root + "'");
            copy.WaitForExit();
        }

        private static string Metadata(string key)
        {
            return typeof(StandInMachine).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;
        }

        /// <summary>Runs the program with these switches and returns its exit code.</summary>
        public int Run(params string[] switches)
        {
            var start = new ProcessStartInfo("sh", string.Join(" ", new[] { Path.Combine(projectRoot, "stubs", "run"), exe }.Concat(switches).Select(a => "'" + a + "'")))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Root;
            using (var process = Process.Start(start))
            {
                process.StandardInput.Close();
                Output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>The values.xml file of a key such as HKLM\SAM\Domain.</summary>
        public string ValuesFile(string key)
        {
            string[] parts = key.ToLowerInvariant().Split('\\');
            parts[0] = parts[0] == "hkcr" ? "ClassesRoot" : "LocalMachine";
            return Path.Combine(new[] { Root }.Concat(parts).Concat(new[] { "values.xml" }).ToArray());
        }

        /// <summary>The value's element in the key's values.xml, null when there is none.</summary>
        public XElement Value(string key, string name)
        {
            string file = ValuesFile(key);
            return File.Exists(file) ? XDocument.Load(file).Root.Elements("value").SingleOrDefault(v => (string)v.Attribute("name") == name) : null;
        }

        public string[] Members(string group)
        {
            return Value(@"HKLM\SAM\Groups\" + group, "Members").Elements("string").Select(s => s.Value).ToArray();
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
