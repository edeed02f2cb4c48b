/*
 * Checks help, syntax errors, version, update notes, config generation, cleaning and the memory
 * table. Each runs the CLI in a new folder, then reads its printed text and the files it leaves.
 */
using System.IO;
using Xunit;

namespace DorroVel.Tests
{
    //
    // The commands that need no compiler and no board
    //
    public class CommandTests
    {
        [Fact]
        public void HelpPrintsTheUsage()
        {
            string output = Cli.Run(Cli.NewFolder(), "-help");

            Assert.Contains("Usages:", output);
            Assert.Contains("brinenex-pic24-cli -cleanup", output);
            // Help alone is a valid command, so no syntax error is printed.
            Assert.DoesNotContain("syntax error", output);
        }

        [Fact]
        public void MissingOrUnknownArgumentIsASyntaxErrorThenTheUsage()
        {
            // No argument at all and an unknown switch must both fail the same way.
            foreach (string[] args in new[] { new string[0], new[] { "-bogus" } })
            {
                string output = Cli.Run(Cli.NewFolder(), args);

                // The error's position is kept to compare with the position of the usage.
                int error = output.IndexOf("Error: The Command-linne syntax error");
                Assert.True(error >= 0, output);
                // The usage must follow the error, not come before it.
                Assert.True(output.IndexOf("Usages:") > error, output);
            }
        }

        [Fact]
        public void VersionPrintsTheShortVersion()
        {
            string output = Cli.Run(Cli.NewFolder(), "-version");

            Assert.Contains("|            15 March, 2020           |", output);
        }

        [Fact]
        public void NewUpdatePrintsTheUpdates()
        {
            string output = Cli.Run(Cli.NewFolder(), "-newupdate");

            Assert.Contains("New Update (v1.1.2, 15 March, 2020):", output);
        }

        [Fact]
        public void GencfgWritesTheDefaultConfigAndCleanGeneratesItFirst()
        {
            string folder = Cli.NewFolder();
            string output = Cli.Run(folder, "-gencfg");

            Assert.Contains("The \"config.cfg\" is created.", output);
            Assert.Contains("MCU_PART  = 24FJ48GA002", File.ReadAllText(Path.Combine(folder, "config.cfg")));

            folder = Cli.NewFolder();
            // A new folder has no config.cfg, so -clean writes the default one first.
            output = Cli.Run(folder, "-clean");

            Assert.Contains("No configuration file is found, generate the default one.", output);
            Assert.True(File.Exists(Path.Combine(folder, "config.cfg")));
        }

        [Fact]
        public void CleanEmptiesTheOutDir()
        {
            string folder = Cli.NewFolder();
            // The text after # is a comment and must not become part of the path.
            File.WriteAllText(Path.Combine(folder, "app.cfg"), "OUT_DIR = ./out/objects # objects\n");
            // One file and one subfolder, matching the counts in the message.
            Directory.CreateDirectory(Path.Combine(folder, "out", "objects", "sub"));
            File.WriteAllText(Path.Combine(folder, "out", "objects", "main.o"), "");

            string output = Cli.Run(folder, "-clean", "app");

            Assert.Contains("Deleted 1 file, and 1 directory.", output);
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(folder, "out", "objects")));

            // Without OUT_DIR nothing is deleted and the config stays.
            File.WriteAllText(Path.Combine(folder, "app.cfg"), "MCU_PART = 24FJ48GA002\n");
            output = Cli.Run(folder, "-clean", "app");

            Assert.Contains("Error: The OUT_DIR is not defined in", output);
            Assert.True(File.Exists(Path.Combine(folder, "app.cfg")));

            // The SRC_FILE line has no = sign, yet cleaning still runs; the subfolder was removed
            // before, so only the new main.o is counted.
            File.WriteAllText(Path.Combine(folder, "app.cfg"), "OUT_DIR = ./out/objects\nSRC_FILE ./main.c\n");
            File.WriteAllText(Path.Combine(folder, "out", "objects", "main.o"), "");
            output = Cli.Run(folder, "-clean", "app");

            Assert.Contains("Deleted 1 file, and 0 directory.", output);
        }

        [Fact]
        public void CleanupRemovesOutputAndSettings()
        {
            string folder = Cli.NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "output", "objects"));
            File.WriteAllText(Path.Combine(folder, "output", "firmware.hex"), "");
            Directory.CreateDirectory(Path.Combine(folder, "settings"));
            File.WriteAllText(Path.Combine(folder, "settings", "communication.xml"), "");

            // Both output and settings exist with a file in each, and both must be gone.
            string output = Cli.Run(folder, "-cleanup");

            Assert.Contains("Cleaning done.", output);
            Assert.False(Directory.Exists(Path.Combine(folder, "output")));
            Assert.False(Directory.Exists(Path.Combine(folder, "settings")));
        }

        [Fact]
        public void MemoryPrintsTheTableOfTheMemorySummary()
        {
            string folder = Cli.NewFolder();
            File.WriteAllText(Path.Combine(folder, "config.cfg"), "OUT_DIR = ./output/objects\n");
            Directory.CreateDirectory(Path.Combine(folder, "output", "objects"));
            // mem.xml sits in OUT_DIR and gives length, used and free for the data and program
            // memory.
            File.WriteAllText(Path.Combine(folder, "output", "objects", "mem.xml"),
                "<project><executable name=\"elf.elf\">"
                + "<memory name=\"data\"><units>bytes</units><length>8192</length><used>3200</used><free>4992</free></memory>"
                + "<memory name=\"program\"><units>bytes</units><length>22000</length><used>1100</used><free>20900</free></memory>"
                + "</executable></project>");

            string output = Cli.Run(folder, "-memory");

            // 3200 of 8192 is 39.0625%, shown as 39.06, and 1100 of 22000 is 5.00%, with the
            // numbers right-aligned in columns of 7.
            Assert.Contains("RAM:   8192   3200   4992  (39.06% used)", output);
            Assert.Contains("ROM:  22000   1100  20900  (5.00% used)", output);
        }
    }
}
