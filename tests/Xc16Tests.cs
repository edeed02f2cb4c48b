/*
 * Builds the firmware test project with the compiler script the config points at. It checks the
 * objects, hex file, memory table and library the CLI makes. It also checks that the CLI refuses a
 * missing source, a linker script for another part and two library files.
 */
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace DorroVel.Tests
{
    //
    // -compile, -build, -library and -memory against the XC16 stand-in
    //
    public class Xc16Tests
    {
        [Fact]
        public void CompileWritesOneObjectPerSourceAndStopsAtAMissingSource()
        {
            string folder = Cli.NewFirmwareFolder();
            string output = Cli.Run(folder, "-compile");

            Assert.Contains("Compilation finished", output);
            // One object per source, sorted by name before comparing.
            Assert.Equal(new[] { "led.o", "main.o" }, Directory.GetFiles(Path.Combine(folder, "output", "objects")).Select(Path.GetFileName).Order());

            File.AppendAllText(Path.Combine(folder, "config.cfg"), "SRC_FILE = ./missing.c\n");
            output = Cli.Run(folder, "-compile", "config.cfg");

            // The compiler's own error line is passed through, and the success message is not
            // printed.
            Assert.Contains("Error: xc16-gcc.exe: error: ./missing.c: No such file or directory", output);
            Assert.DoesNotContain("Compilation finished", output);
        }

        [Fact]
        public void BuildCreatesTheHexAndPrintsTheMemorySummary()
        {
            string folder = Cli.NewFirmwareFolder();
            string output = Cli.Run(folder, "-build");

            Assert.Contains("The new firmware \"firmware.hex\" is created", output);
            // The file begins with a type 04 record whose upper address is 0000.
            Assert.StartsWith(":020000040000FA", File.ReadAllText(Path.Combine(folder, "output", "firmware.hex")));
            // Six numbers in document order: length, used and free of the first memory (RAM), then
            // of the second (ROM).
            MatchCollection values = Regex.Matches(File.ReadAllText(Path.Combine(folder, "output", "objects", "mem.xml")), @"<(length|used|free)>(\d+)<");
            Assert.Equal(6, values.Count);
            // Width 7 per number, the same layout the CLI prints.
            Assert.Contains(string.Format("RAM:{0,7}{1,7}{2,7}", values[0].Groups[2], values[1].Groups[2], values[2].Groups[2]), output);
            Assert.Contains(string.Format("ROM:{0,7}{1,7}{2,7}", values[3].Groups[2], values[4].Groups[2], values[5].Groups[2]), output);
        }

        [Fact]
        public void BuildStopsAtALinkerScriptForAnotherMcu()
        {
            string folder = Cli.NewFirmwareFolder();
            string gld = Path.Combine(folder, "24FJ48GA002.gld");
            // The linker script now names a part other than the config's, so the build stops
            // before a hex is written.
            File.WriteAllText(gld, File.ReadAllText(gld).Replace("24FJ48GA002", "24FJ64GA002"));

            string output = Cli.Run(folder, "-build");

            Assert.Contains("not supports the MCU \"24FJ48GA002\"", output);
            Assert.False(File.Exists(Path.Combine(folder, "output", "firmware.hex")));
        }

        [Fact]
        public void LibraryArchivesTheObjectsAndAllowsOnlyOneLibFile()
        {
            string folder = Cli.NewFirmwareFolder();
            string config = Path.Combine(folder, "config.cfg");
            File.AppendAllText(config, "LIB_FILE = ./output/libs/libled.a\n");

            string output = Cli.Run(folder, "-library", "config.cfg");

            Assert.Contains("Building library \"libled.a\" finished", output);
            // ar t lists the members of the archive, one per line in stored order.
            ProcessStartInfo ar = new ProcessStartInfo("ar", "t output/libs/libled.a") { WorkingDirectory = folder, RedirectStandardOutput = true };
            using (Process proc = Process.Start(ar))
                Assert.Equal("main.o\nled.o\n", proc.StandardOutput.ReadToEnd());

            // A second LIB_FILE line makes two, which the CLI refuses.
            File.AppendAllText(config, "LIB_FILE = ./output/libs/other.a\n");
            output = Cli.Run(folder, "-library", "config.cfg");

            Assert.Contains("Error: 2 output library files are defined, allowed only one file", output);
        }
    }
}
