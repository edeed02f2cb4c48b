/*
 * Finds the repository root and makes new temp folders, optionally filled with the firmware test
 * project. It runs brinenex-pic24-cli.dll under dotnet in such a folder with redirected streams,
 * either handing back the running Process or waiting and returning its output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace DorroVel.Tests
{
    //
    // Runs the built CLI as a child process in a fresh folder
    //
    internal static class Cli
    {
        public static readonly string RepoDir = FindRepoDir();

        private static string FindRepoDir()
        {
            string dir = AppContext.BaseDirectory;
            // Walks up from the test output folder to the folder holding the solution file.
            while (!File.Exists(Path.Combine(dir, "brinenex-pic24-cli.slnx")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        //
        // A new temp folder, its path in lower case (DoFlash lowercases hex paths)
        //
        public static string NewFolder()
        {
            // The N format gives 32 hex digits without hyphens, so each call gets its own folder.
            string dir = Path.Combine(Path.GetTempPath(), "brinenex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        //
        // A copy of tests/data/firmware, its config.cfg pointed at the XC16 stand-in
        //
        public static string NewFirmwareFolder()
        {
            string folder = NewFolder();
            string source = Path.Combine(RepoDir, "tests", "data", "firmware");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(folder, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // Appended last, so XC16_DIR points at the compiler script in stubs/xc16 of the
            // repository.
            File.AppendAllText(Path.Combine(folder, "config.cfg"), "XC16_DIR = " + Path.Combine(RepoDir, "stubs", "xc16") + "\n");
            return folder;
        }

        public static Process Start(string folder, IDictionary<string, string> env, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("dotnet");
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "brinenex-pic24-cli.dll"));
            foreach (string arg in args)
                psi.ArgumentList.Add(arg);
            psi.WorkingDirectory = folder;
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // Variables are set on top of the inherited environment; null adds none.
            if (env != null)
                foreach (KeyValuePair<string, string> pair in env)
                    psi.Environment[pair.Key] = pair.Value;
            return Process.Start(psi);
        }

        //
        // Run to the end and return stdout followed by stderr
        //
        public static string Run(string folder, IDictionary<string, string> env, params string[] args)
        {
            using (Process proc = Start(folder, env, args))
            {
                // Closed at once so a command that reads input sees its end instead of waiting.
                proc.StandardInput.Close();
                // Both streams are read before waiting, so a full pipe cannot block the child.
                var stdout = proc.StandardOutput.ReadToEndAsync();
                var stderr = proc.StandardError.ReadToEndAsync();
                // After 120 seconds the child and its descendants are killed.
                if (!proc.WaitForExit(120000))
                    proc.Kill(true);
                return stdout.Result + stderr.Result;
            }
        }

        /// <summary>
        /// For commands that need no extra environment.
        /// </summary>
        public static string Run(string folder, params string[] args)
        {
            return Run(folder, null, args);
        }
    }
}
