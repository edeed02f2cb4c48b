/*
 * Sends hand-built Intel HEX files, a built firmware and a config's hex file to the board.py
 * script through the CLI, then checks the CLI output and the address: instruction lines the board
 * logs. Each test starts a Board and saves its port in the folder as the last used one, or names
 * it in a config, then runs the CLI there. The Board is killed on leaving its using block, which
 * the failure cases use to run without a board.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace DorroVel.Tests
{
    //
    // -hex, -flash, -update, -restart and -monitor against the board stand-in
    //
    public class BoardTests
    {
        private const string EndOfFile = ":00000001FF\n";

        //
        // A type 04 record, then one data record with the instructions (L, M, U, 0) from the PC address on
        //
        private static string HexRecords(uint pcAddress, params uint[] instructions)
        {
            // HEX addresses are twice the PC address: PC 0xC00 gives 0x1800, so the type 04 record
            // holds 0x0000 and the data record holds 0x1800.
            uint address = pcAddress * 2;
            List<byte> data = new List<byte>();
            foreach (uint instruction in instructions)
                data.AddRange(new byte[] { (byte)instruction, (byte)(instruction >> 8), (byte)(instruction >> 16), 0 });
            return Record(0, 4, new byte[] { (byte)(address >> 24), (byte)(address >> 16) }) + Record(address, 0, data.ToArray());
        }

        private static string Record(uint address, byte type, byte[] data)
        {
            // Only the low 16 bits of the address go into the record.
            List<byte> raw = new List<byte> { (byte)data.Length, (byte)(address >> 8), (byte)address, type };
            raw.AddRange(data);
            // The checksum is the two's complement of the byte sum, so all bytes add to zero; the
            // end record 00 0000 01 sums to 1 and gets FF.
            raw.Add((byte)-raw.Sum(b => b));
            return ":" + Convert.ToHexString(raw.ToArray()) + "\n";
        }

        private static string[] ChangedInstructions(string boardLog)
        {
            // Multiline lets ^ and $ match each log line, so only lines of six lowercase hex
            // digits, a colon and six more hex digits are taken.
            return Regex.Matches(boardLog, @"^[0-9a-f]{6}: [0-9a-f]{6}$", RegexOptions.Multiline).Select(m => m.Value).ToArray();
        }

        [Fact]
        public void HexWritesEachInstructionAtItsAddress()
        {
            using (Board board = new Board())
            {
                string folder = Cli.NewFolder();
                Board.SaveAsLastPort(folder, board.Port);
                // Two instructions from 0xC00 land at 000c00 and 000c02, a PC step of 2 each, and
                // a separate block goes to 0x1400.
                File.WriteAllText(Path.Combine(folder, "app.hex"), HexRecords(0xC00, 0x123456, 0x789ABC) + HexRecords(0x1400, 0xABCDEF) + EndOfFile);

                string output = Cli.Run(folder, Board.Preload, "-hex", "app.hex");

                Assert.Contains("The MCU is connected to the " + board.Port, output);
                Assert.Contains("Firmware has been updated [OK", output);
                // Waits for the last expected address, 001400, before reading the log.
                Assert.Equal(new[] { "000c00: 123456", "000c02: 789abc", "001400: abcdef" }, ChangedInstructions(board.Log("001400:")));
            }
        }

        [Fact]
        public void HexRefusesTheBootloaderAddressAnAddressPastTheMemoryAndAMissingBoard()
        {
            string folder = Cli.NewFolder();
            using (Board board = new Board())
            {
                Board.SaveAsLastPort(folder, board.Port);
                File.WriteAllText(Path.Combine(folder, "boot.hex"), HexRecords(0x200, 0x123456) + EndOfFile);

                string output = Cli.Run(folder, Board.Preload, "-hex", "boot.hex");

                // PC 0x200 is HEX address 0x400, and the message shows both.
                Assert.Contains("Error: The base address is \"0400\" (0x0200) is not allowed, see at line 2", output);
                Assert.DoesNotContain("WRITE_PM", board.Log());

                File.WriteAllText(Path.Combine(folder, "far.hex"), HexRecords(0x9000, 0x123456) + EndOfFile);
                output = Cli.Run(folder, Board.Preload, "-hex", "far.hex");

                // The board answers NACK for a row past its memory, and no RESET follows.
                Assert.Contains("Errorflash programing:\r\nNACK for the row at 0x009000", output);
                Assert.DoesNotContain("RESET", board.Log("WRITE_PM 009000"));
            }

            // The board has been killed, but the folder still names its port.
            string noBoard = Cli.Run(folder, Board.Preload, "-hex", "far.hex");

            Assert.Contains("Error: Couldn't detect the MCU board!", noBoard);
        }

        [Fact]
        public void UpdateBuildsThenFlashesTheFirmware()
        {
            using (Board board = new Board())
            {
                string folder = Cli.NewFirmwareFolder();
                Board.SaveAsLastPort(folder, board.Port);

                string output = Cli.Run(folder, Board.Preload, "-update");

                Assert.Contains("Firmware has been updated [OK", output);
                string[] hex = File.ReadAllLines(Path.Combine(folder, "output", "firmware.hex"));
                string first = hex.First(line => line.StartsWith(":10180000"));
                // The 16-byte data record at HEX address 0x1800 (PC 0xC00) starts its data at
                // character 9; its first three bytes, reversed, give the instruction the board
                // logs.
                string instruction = (first.Substring(13, 2) + first.Substring(11, 2) + first.Substring(9, 2)).ToLower();
                Assert.Contains("000c00: " + instruction, ChangedInstructions(board.Log("000c00:")));
            }
        }

        [Fact]
        public void FlashWritesTheHexFileOfTheConfig()
        {
            using (Board board = new Board())
            {
                string folder = Cli.NewFolder();
                Board.SaveAsLastPort(folder, board.Port);
                File.WriteAllText(Path.Combine(folder, "app.cfg"), "HEX_FILE = ./output/app.hex\n");
                Directory.CreateDirectory(Path.Combine(folder, "output"));
                File.WriteAllText(Path.Combine(folder, "output", "app.hex"), HexRecords(0x2000, 0x000102) + EndOfFile);

                string output = Cli.Run(folder, Board.Preload, "-flash", "app.cfg");

                Assert.Contains("Firmware has been updated [OK", output);
                Assert.Equal(new[] { "002000: 000102" }, ChangedInstructions(board.Log("002000:")));
            }
        }

        [Fact]
        public void RestartResetsTheBoardOrFailsWithoutOne()
        {
            string folder = Cli.NewFolder();
            using (Board board = new Board())
            {
                Board.SaveAsLastPort(folder, board.Port);

                string output = Cli.Run(folder, Board.Preload, "-restart");

                Assert.Contains("MCU is restarted [OK]", output);
                Assert.Contains("open", board.Log("open"));
            }

            Assert.Contains("Error: Restarting MCU is failed", Cli.Run(Cli.NewFolder(), Board.Preload, "-restart"));
        }

        [Fact]
        public void MonitorSendsTheInputAndShowsWhatTheBoardSends()
        {
            using (Board board = new Board())
            {
                string folder = Cli.NewFolder();
                // The monitor gets its port and baud from the config instead of the saved last
                // port.
                File.WriteAllText(Path.Combine(folder, "monitor.cfg"), "COM_NAME = " + board.Port + "\nCOM_BAUD = 115200\n");
                StringBuilder output = new StringBuilder();
                // OutputDataReceived runs on another thread, so reads and writes share the lock.
                string Output()
                {
                    lock (output)
                        return output.ToString();
                }
                using (Process proc = Cli.Start(folder, Board.Preload, "-monitor", "monitor.cfg"))
                {
                    proc.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                    proc.BeginOutputReadLine();
                    proc.StandardInput.Write("hello board\n");
                    proc.StandardInput.Flush();
                    // Waits up to 100 times 100 ms for hello board to show in the CLI output.
                    for (int i = 0; i < 100 && !Output().Contains("hello board"); i++)
                        Thread.Sleep(100);
                    // Closing standard input must end the monitor within 5 seconds; Kill(true)
                    // ends the process tree if it did not.
                    proc.StandardInput.Close();
                    bool exited = proc.WaitForExit(5000);
                    proc.Kill(true);

                    Assert.True(exited, "the monitor goes on after the end of its input");
                }

                Assert.Contains("Terminal is connected to MCU @ " + board.Port, Output());
                Assert.Contains("hello board", Output());
            }
        }
    }
}
