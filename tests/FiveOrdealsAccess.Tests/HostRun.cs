using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace FiveOrdealsAccess.Tests
{
    // Runs examples/Host as a process, as the README does: a fresh game folder, an optional
    // .cfg file for the main plug-in, a command script on standard input.
    internal sealed class HostRun
    {
        /// <summary>
        /// Set by each Run or Again and read by the path and Spoken getters below.
        /// </summary>
        public string GameRoot { get; private set; }
        public string[] Lines { get; private set; }

        // What the Tolk stand-in spoke, in order.
        public string[] Spoken
        {
            // Substring(6) drops the six characters of the "Tolk: " prefix, leaving only what was
            // spoken.
            get { return Lines.Where(l => l.StartsWith("Tolk: ")).Select(l => l.Substring(6)).ToArray(); }
        }

        public string Output { get { return string.Join("\n", Lines); } }

        public string ConfigFile { get { return Path.Combine(GameRoot, "BepInEx", "config", "com.veldazo.fiveordealsaccess.cfg"); } }

        public static HostRun Run(string script, string config = null, string gameRoot = null)
        {
            // Each run gets its own folder unless the caller passes one, so runs share no config
            // or saved files.
            var run = new HostRun { GameRoot = gameRoot ?? Path.Combine(Path.GetTempPath(), "foa-" + Guid.NewGuid().ToString("N")) };
            // The config folder is made even when no .cfg is written, so files can be written
            // there during the run.
            Directory.CreateDirectory(Path.GetDirectoryName(run.ConfigFile));
            if (config != null) File.WriteAllText(run.ConfigFile, config);
            return run.Again(script);
        }

        // The host once more on the same game folder.
        public HostRun Again(string script)
        {
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = GameRoot,
            };
            psi.ArgumentList.Add(HostDll());
            psi.ArgumentList.Add(GameRoot);
            using (Process p = Process.Start(psi))
            {
                // Standard error is read in the background before stdin is written, so a full
                // error pipe cannot stall the host while stdout is read.
                var err = p.StandardError.ReadToEndAsync();
                // Carriage returns are dropped so no script line reaches the host with a trailing
                // one.
                p.StandardInput.Write(script.Replace("\r", ""));
                // Closing standard input ends the script for the host.
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                // Waits at most 120000 ms, two minutes, then kills the host.
                if (!p.WaitForExit(120000)) p.Kill();
                // Standard error's lines come after all of standard output's, not interleaved with
                // them.
                Lines = (output + err.Result).Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            }
            return this;
        }

        // examples/Host's output of the same configuration as these tests.
        internal static string HostDll()
        {
            // With the trailing separator gone, .../bin/Debug/X gives bin.Name X and
            // bin.Parent.Name Debug.
            var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string config = bin.Parent.Name;
            DirectoryInfo root = bin;
            while (!File.Exists(Path.Combine(root.FullName, "FiveOrdealsAccess.slnx"))) root = root.Parent;
            return Path.Combine(root.FullName, "examples", "Host", "bin", config, bin.Name, "Host.dll");
        }
    }
}
