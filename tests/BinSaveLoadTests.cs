/*
 * Saves an object with SaveBin and reads it back with BinSaveLoad.LoadBin. It also checks that
 * LoadBin returns null and prints a refusal when the file holds a type its binder does not allow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using DorroVel.utils;
using Xunit;

namespace DorroVel.Tests
{
    public class BinSaveLoadTests
    {
        /// <summary>
        /// Marked serializable so the binary save can write it.
        /// </summary>
        [Serializable]
        public class Sample
        {
            public string Name;
            public List<int> Values;
        }

        [Fact]
        public void SaveBinThenLoadBinGivesTheObjectBack()
        {
            string path = Path.Combine(Cli.NewFolder(), "sample.bin");

            Assert.True(new Sample() { Name = "board", Values = new List<int> { 1, 2 } }.SaveBin(path));
            Sample loaded = BinSaveLoad.LoadBin<Sample>(path);

            Assert.Equal("board", loaded.Name);
            Assert.Equal(new List<int> { 1, 2 }, loaded.Values);
        }

        [Fact]
        public void LoadBinRefusesATypeTheBinderDoesNotAllow()
        {
            string path = Path.Combine(Cli.NewFolder(), "other.bin");
            new ArrayList { 1 }.SaveBin(path);
            StringWriter console = new StringWriter();
            TextWriter lastOut = Console.Out;
            // The refusal is printed to the console, so Console.Out is captured, and it is put
            // back in finally even if the assert fails.
            Console.SetOut(console);
            try
            {
                Assert.Null(BinSaveLoad.LoadBin<Sample>(path));
            }
            finally
            {
                Console.SetOut(lastOut);
            }

            Assert.Contains("Type is not allowed: System.Collections.ArrayList", console.ToString());
        }
    }
}
