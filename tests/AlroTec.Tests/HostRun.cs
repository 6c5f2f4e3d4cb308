/*
 * Starts the example host as a separate dotnet process whose game folder is a fresh temp
 * directory, and collects its console text and log file for assertions. Prepare only creates the
 * folder, so configs can be written first; Start is Prepare followed by Run. Each Run replaces
 * Output and Log, and Log is read from the folder's LogOutput.log only after the process has
 * exited successfully.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace AlroTec.Tests
{
    /// <summary>Starts the example host (the README's start command) in its own process and game folder.</summary>
    public sealed class HostRun
    {
        public string Root { get; private set; }
        public string Output { get; private set; }
        public string Log { get; private set; }

        public static string HostDll
        {
            get
            {
                // Walks up from the test binary folder until the solution file is found. If none
                // is found, dir ends as null and Path.Combine below throws ArgumentNullException.
                string dir = AppContext.BaseDirectory;
                while (dir != null && !File.Exists(Path.Combine(dir, "AlroTec.slnx"))) dir = Path.GetDirectoryName(dir);
                // Picks Release only when the test binaries themselves sit under a Release folder,
                // so both builds point at the host built the same way.
                string config = AppContext.BaseDirectory.Contains(Path.DirectorySeparatorChar + "Release" + Path.DirectorySeparatorChar) ? "Release" : "Debug";
                return Path.Combine(dir, "stubs", "Host", "bin", config, "Host.dll");
            }
        }

        public static string Data(string name) { return Path.Combine(AppContext.BaseDirectory, "Data", name); }

        /// <summary>A new game folder; files under it (configs) can be written before Start.</summary>
        public static HostRun Prepare()
        {
            // Ten hex characters of a new GUID give each run its own folder, so tests running in
            // parallel never share configs or logs.
            var run = new HostRun { Root = Path.Combine(Path.GetTempPath(), "alrotec-test-" + Guid.NewGuid().ToString("N").Substring(0, 10)) };
            // Created up front so WriteConfig works before the first Run.
            Directory.CreateDirectory(Path.Combine(run.Root, "BepInEx", "config"));
            return run;
        }

        public static HostRun Start(params string[] args) { return Prepare().Run(args); }

        public void WriteConfig(string guid, string text)
        {
            File.WriteAllText(Path.Combine(Root, "BepInEx", "config", guid + ".cfg"), text);
        }

        public string ReadConfig(string guid) { return File.ReadAllText(Path.Combine(Root, "BepInEx", "config", guid + ".cfg")); }

        public HostRun Run(params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            psi.ArgumentList.Add(HostDll);
            psi.ArgumentList.Add("--root");
            psi.ArgumentList.Add(Root);
            foreach (string a in args) psi.ArgumentList.Add(a);
            using (Process p = Process.Start(psi))
            {
                // stderr is drained asynchronously while stdout is read to its end. Reading both
                // synchronously could block if the host filled the stderr pipe.
                var err = p.StandardError.ReadToEndAsync();
                Output = p.StandardOutput.ReadToEnd();
                // After 120 s the whole process tree is killed and the test fails with a timeout.
                if (!p.WaitForExit(120000)) { p.Kill(true); throw new TimeoutException("host did not finish"); }
                // stderr text is appended after all of stdout, so the two streams are not
                // interleaved in Output.
                Output += err.Result;
                // Any nonzero exit fails the test and carries the host's full output.
                if (p.ExitCode != 0) throw new InvalidOperationException("host exited with " + p.ExitCode + ":\n" + Output);
            }
            Log = File.ReadAllText(Path.Combine(Root, "BepInEx", "LogOutput.log"));
            return this;
        }

        /// <summary>
        /// Splits only on '\n', so a line may keep a trailing '\r'. Contains checks are unaffected.
        /// </summary>
        public IEnumerable<string> Lines(string containing) { return Log.Split('\n').Where(l => l.Contains(containing)); }
        public bool Has(string text) { return Log.Contains(text); }
        /// <summary>
        /// Counts matching lines, not occurrences, so two hits on one line count once.
        /// </summary>
        public int Count(string text) { return Lines(text).Count(); }
    }
}
