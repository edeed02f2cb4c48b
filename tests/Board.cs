/*
 * Starts the board.py script under python3 and takes the pseudo-terminal port from its first
 * output line. Every later line goes into a locked log that tests poll with Log(until), and
 * Dispose kills the script.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DorroVel.Tests
{
    //
    // The board stand-in (stubs/board/board.py) on a pseudo-terminal, killed on Dispose
    //
    internal sealed class Board : IDisposable
    {
        /// <summary>
        /// Environment for Cli.Run and Cli.Start that loads ptyrts.so from the test output folder
        /// into the CLI process.
        /// </summary>
        public static readonly Dictionary<string, string> Preload = new Dictionary<string, string>
        {
            ["LD_PRELOAD"] = Path.Combine(AppContext.BaseDirectory, "ptyrts.so")
        };

        private readonly Process proc;
        private readonly StringBuilder log = new StringBuilder();

        public string Port { get; }

        public Board()
        {
            ProcessStartInfo psi = new ProcessStartInfo("python3") { UseShellExecute = false, RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(Cli.RepoDir, "stubs", "board", "board.py"));
            proc = Process.Start(psi);
            // Read before the log task starts, so Port is set when the constructor returns.
            Port = proc.StandardOutput.ReadLine();
            Task.Run(() =>
            {
                string line;
                while ((line = proc.StandardOutput.ReadLine()) != null)
                    lock (log)
                        log.AppendLine(line);
            });
        }

        //
        // Save the board's port as the last used one in the folder's settings/communication.xml
        //
        public static void SaveAsLastPort(string folder, string port)
        {
            Directory.CreateDirectory(Path.Combine(folder, "settings"));
            // The CLI finds this file under its working directory, which Cli.Start sets to the
            // folder.
            File.WriteAllText(Path.Combine(folder, "settings", "communication.xml"), "<Communication><PortName>" + port + "</PortName></Communication>");
        }

        //
        // What the board printed, once it holds the text or after 5 seconds
        //
        public string Log(string until)
        {
            // Up to 50 tries of 100 ms; the log is returned even if the text never appears.
            for (int i = 0; i < 50 && !Log().Contains(until); i++)
                Thread.Sleep(100);
            return Log();
        }

        public string Log()
        {
            lock (log)
                return log.ToString();
        }

        public void Dispose()
        {
            proc.Kill();
            proc.Dispose();
        }
    }
}
