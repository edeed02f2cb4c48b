/*
 * Programs a dsPIC microcontroller through a serial bootloader from an Intel HEX file. Start
 * rejects files with a data record at address field 0400. It then creates the port with 500 ms
 * timeouts and calls HexTransfer. HexTransfer pulses RTS, asks BrinenexPICProg for the device
 * family and fills a fixed 1672-row memory image from the file. It then reads back the first bytes
 * from the target and sends every row. Progress, errors and completion are raised through static
 * events with a null sender.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace DorroVel.utils
{
    public class BrinenexBootloader
    {
        public static SerialPort Port { get; private set; }

        private static void SendOnFlashing(FlashProgressEventArgs args)
        {
            if (OnFlashing != null)
                OnFlashing(null, args);
        }

        private static void SendOnError(string msg)
        {
            if (OnError != null)
                OnError(null, msg);
        }

        private static void SendOnProgress(string msg)
        {
            if (OnProgress != null)
                OnProgress(null, msg);
        }

        private static void SendOnCompleted(string msg)
        {
            if (OnCompleted != null)
                OnCompleted(null, msg);
        }


        /// <summary>
        /// Message carries the percentage with two decimals; CurrentRow counts the non-empty rows
        /// sent so far out of LastRow.
        /// </summary>
        public class FlashProgressEventArgs : EventArgs
        {
            public string Message { get; set; }
            public int CurrentRow { get; set; }
            public int LastRow { get; set; }
        }

        public static event EventHandler<FlashProgressEventArgs> OnFlashing;
        public static event EventHandler<string> OnError;
        public static event EventHandler<string> OnProgress;
        public static event EventHandler<string> OnCompleted;

        public static bool Start(string portName, string hexPath)
        {
            BrinenexPrint.PrintNormal("Processing terget hex file \"", 0);
            BrinenexPrint.PrintWarning(hexPath, 0);
            BrinenexPrint.PrintNormal("\"", 0);

            // The file is checked before the port is created, so a rejected file never touches the
            // port.
            if (!CheckHexAddress(hexPath))
            {
                SendOnError("The base address of the target hex file is not allowed!\r\n");
                return false;
            }
            BrinenexPrint.PrintSuccess("  [OK]", 1);


            try
            {
                Port = new SerialPort(portName, 57600, Parity.None, 8, StopBits.One);
                // With these timeouts, a target that stops answering makes ReadByte throw after
                // 500 ms, which the read loop catches.
                Port.ReadTimeout = 500;
                Port.WriteTimeout = 500;
                return HexTransfer(hexPath);
            }
            catch (Exception ex)
            {
                SendOnError("BrinenexBootloader.Start() Error:\r\n" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads each line's four-digit address field (characters 3 to 6) and record type
        /// (characters 7 to 8). Only a type 00 record whose field is exactly 0400 fails, whatever
        /// extended address precedes it. A line shorter than nine characters throws and is
        /// reported, so blank lines also fail.
        /// </summary>
        private static bool CheckHexAddress(string hexPath)
        {
            try
            {
                string[] allLines = File.ReadAllLines(hexPath);
                int lineNum = 0;
                foreach (string readLine in allLines)
                {
                    lineNum++;
                    string addr = readLine.Substring(3, 4);
                    string recordType = readLine.Substring(7, 2);
                    if ((addr == "0400") && (recordType == "00"))
                    {
                        SendOnError("The base address is \"0400\" (0x0200) is not allowed, see at line " + lineNum.ToString() + " of the \"" + Path.GetFileName(hexPath) + "\"");
                        SendOnError("\"" + readLine + "\"");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                SendOnError("CheckHexAddress() Error:\r\n" + ex.Message);
                return false;
            }

            return true;
        }

        private static bool HexTransfer(string hexPath)
        {
            // Holds the upper 16 address bits from the latest type 04 record, already shifted into
            // place, and starts at 0.
            uint orgAddress = 0;
            byte[] readBuf = new byte[4096];

            StreamReader sr;
            try
            {
                sr = new StreamReader(hexPath);
            }
            catch (Exception ex)
            {
                SendOnError("BrinenexBootloader.HexTransfer() Error:\r\n" + ex.Message);
                return false;
            }

            try
            {
                Port.Open();
                // After the RTS pulse and pauses, the input buffer is discarded so that later
                // reads see only replies to commands.
                Port.RtsEnable = true;
                Thread.Sleep(100);
                Port.RtsEnable = false;
                Thread.Sleep(100);
                Port.DiscardInBuffer();
            }
            catch (Exception ex)
            {
                SendOnError("BrinenexBootloader.HexTransfer() Error:\r\n" + ex.Message);
                return false;
            }

            // An UNKNOWN family ends the transfer with the port closed.
            BrinenexPICProg.eFamily family = BrinenexPICProg.ReadID(Port);
            if (family == BrinenexPICProg.eFamily.UNKNOWN)
            {
                SendOnError("BrinenexBootloader.HexTransfer() Error:\r\nNo MCU is detected");
                Port.Close();
                return false;
            }

            BrinenexPICProg.memRow[] memMap;
            try
            {
                // Rows 0 to 1535 are program memory from address 0, rows 1536 to 1663 EEPROM based
                // at 0x7FF000, and rows 1664 to 1671 configuration based at 0xF80000. All are
                // built with the dsPIC33F family, and 1672 is the row count every later loop uses.
                memMap = new BrinenexPICProg.memRow[1672];

                for (int i = 0; i < 1536; i++)
                {
                    memMap[i] = new BrinenexPICProg.memRow(BrinenexPICProg.memRow.eType.Program, 0, i, BrinenexPICProg.eFamily.dsPIC33F);
                }

                for (int i = 0; i < 128; i++)
                {
                    memMap[i + 1536] = new BrinenexPICProg.memRow(BrinenexPICProg.memRow.eType.EEprom, 0x7FF000, i, BrinenexPICProg.eFamily.dsPIC33F);
                }

                for (int i = 0; i < 8; i++)
                {
                    memMap[i + 1536 + 128] = new BrinenexPICProg.memRow(BrinenexPICProg.memRow.eType.Config, 0xF80000, i, BrinenexPICProg.eFamily.dsPIC33F);
                }

                while (sr.EndOfStream == false)
                {
                    uint recSize = 0;
                    uint orgAddr = 0;
                    uint recType = 0;

                    string line = sr.ReadLine();

                    // The length, address and type fields of ":LLAAAATT..." are rebuilt from
                    // characters 1 to 2, 3 to 6 and 7 to 8. Each digit is converted by
                    // CharToUShort and masked into its own nibble.
                    recSize = (((uint)(BrinenexPICProg.CharToUShort(line[1])) << 4) & 0x00f0) | ((uint)(BrinenexPICProg.CharToUShort(line[2])) & 0x000f);
                    orgAddr = (((uint)(BrinenexPICProg.CharToUShort(line[3])) << 12) & 0xf000) | (((uint)(BrinenexPICProg.CharToUShort(line[4])) << 8) & 0x0f00) | (((uint)(BrinenexPICProg.CharToUShort(line[5])) << 4) & 0x00f0) | ((uint)(BrinenexPICProg.CharToUShort(line[6])) & 0x000f);
                    recType = (((uint)(BrinenexPICProg.CharToUShort(line[7])) << 4) & 0x00f0) | ((uint)(BrinenexPICProg.CharToUShort(line[8])) & 0x000f);

                    if (recType == 0)
                    {
                        // The file uses byte addresses while rows use word addresses, so the base
                        // plus offset is halved. For example, after a 04 record carrying 0001 and
                        // a data record at 0010, orgAddr becomes (0x10000 + 0x10) / 2 = 0x8008.
                        orgAddr = (orgAddress + orgAddr) / 2;
                        // Each pass takes four hex characters (two bytes) and advances one word
                        // address; a 16-byte record has 32 data characters, giving 8 passes. The
                        // rest of the line from the current word goes to the first row whose
                        // InsertData accepts the address; if none accepts it, the file is
                        // rejected.
                        for (int i = 0; i < (recSize * 2); i += 4)
                        {
                            bool res = false;
                            for (int j = 0; j < 1672; j++)
                            {
                                if (res = memMap[j].InsertData(orgAddr, line.Substring(9 + i)))
                                    break;
                            }
                            if (!res)
                            {
                                SendOnError("BrinenexBootloader.HexTransfer() Error:\r\nBad hex file: Address out of range");
                                Port.Close();
                                return false;
                            }
                            orgAddr++;
                        }
                    }
                    else if (recType == 1)
                    {
                    }
                    else if (recType == 4)
                    {
                        // The data characters 9 to 12 of a type 04 record become the upper half of
                        // the address for the data records that follow.
                        orgAddress = (((uint)(BrinenexPICProg.CharToUShort(line[9])) << 12) & 0xf000) | (((uint)(BrinenexPICProg.CharToUShort(line[10])) << 8) & 0x0f00) | (((uint)(BrinenexPICProg.CharToUShort(line[11])) << 4) & 0x00f0) | ((uint)(BrinenexPICProg.CharToUShort(line[12])) & 0x000f);
                        orgAddress <<= 16;
                    }
                    else
                    {
                        // Record types other than 00, 01 and 04 abort the transfer. Type 01 is
                        // ignored, so reading continues to the end of the stream.
                        SendOnError("BrinenexBootloader.HexTransfer() Error:\r\nThe hex file error!");
                        Port.Close();
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                SendOnError("BrinenexBootloader.HexTransfer() Error:\r\nThe hex file error with exception:\r\n" + ex.Message);
                Port.Close();
                return false;
            }

            try
            {
                // A failure to close the reader is reported but does not stop the transfer.
                sr.Close();
            }
            catch (Exception ex)
            {
                SendOnError("BrinenexBootloader.HexTransfer() Error:\r\n" + ex.Message);
            }

            //reading
            int bufferSize;
            int readSize = 0;
            // The read below expects bufferSize * 3 bytes: 96 for dsPIC30F and 1536 otherwise.
            if (family == BrinenexPICProg.eFamily.dsPIC30F)
                bufferSize = 32;
            else
                bufferSize = 512;

            readBuf[0] = 0x02;
            readBuf[1] = 0x00;
            readBuf[2] = 0x00;
            readBuf[3] = 0x00;
            // After the bytes 0x02, 0, 0, 0 are sent, the reply must supply every expected byte or
            // the 500 ms timeout aborts the transfer.
            Port.Write(readBuf, 0, 4);
            try
            {
                readSize = 0;
                for (; readSize < (bufferSize * 3); ++readSize)
                {
                    readBuf[readSize] = (byte)Port.ReadByte();
                }
            }
            catch (Exception ex)
            {
                SendOnError("BrinenexBootloader.HexTransfer() Error reading target:\r\n" + ex.Message);
                Port.Close();
                return false;
            }

            // Only the first six reply bytes are used; each three-byte group is written back to
            // front and followed by 00. For example, bytes 11 22 33 44 55 66 become
            // "3322110066554400". The four calls then hand row 0 that string from offsets 0, 4, 8
            // and 12, for word addresses 0 to 3.
            string idRead = String.Format("{0:x2}{1:x2}{2:x2}00{3:x2}{4:x2}{5:x2}00", readBuf[2], readBuf[1], readBuf[0], readBuf[5], readBuf[4], readBuf[3]);
            memMap[0].InsertData(0, idRead);
            memMap[0].InsertData(1, idRead.Substring(4));
            memMap[0].InsertData(2, idRead.Substring(8));
            memMap[0].InsertData(3, idRead.Substring(12));

            // Drops any bytes that arrived beyond the ones read.
            Port.DiscardInBuffer();

            // Every row is formatted before the empty-row count and the sending.
            for (int k = 0; k < 1672; k++)
                memMap[k].FormatData();

            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            int flashRow = 0;
            int lastFlashRow = 0;
            // The count of non-empty rows is the progress denominator; with 12 such rows, each
            // sent row adds about 8.33 percent.
            for (int i = 0; i < 1672; i++)
                if (!memMap[i].IsEmpty())
                    lastFlashRow++;
            //flashing target
            int rowID = 0;
            float flashPersent = 0;

            BrinenexPrint.PrintNormal(Path.GetFileName(hexPath) + " --> Microcontroller", 1);
            //Send upload progress
            SendOnFlashing(new FlashProgressEventArgs()
            {
                Message = flashPersent.ToString("0.00"),
                CurrentRow = flashRow,
                LastRow = lastFlashRow
            });


            do
            {

                try
                {
                    // SendData runs for every row, empty or not. Only non-empty rows advance the
                    // counter, so the percentage reaches 100.00 on the last of them. The division
                    // never runs when the count is 0.
                    memMap[rowID].SendData(Port);
                    if (!memMap[rowID].IsEmpty())
                    {
                        flashRow++;
                        flashPersent = (float)((double)flashRow / lastFlashRow * 100);
                        //Send upload progress
                        SendOnFlashing(new FlashProgressEventArgs()
                        {
                            Message = flashPersent.ToString("0.00"),
                            CurrentRow = flashRow,
                            LastRow = lastFlashRow
                        });
                    }

                    rowID++;
                }
                catch (Exception ex)
                {
                    SendOnError("BrinenexBootloader.HexTransfer() Errorflash programing:\r\n" + ex.Message);
                    Port.Close();
                    return false;
                }
            } while (rowID < 1672);

            stopWatch.Stop();

            // The single byte 0x08 follows the last row, and the 300 ms pause comes before the
            // port is closed.
            byte[] commandEndFlash = new byte[1];
            commandEndFlash[0] = 0x08;
            Port.Write(commandEndFlash, 0, 1);
            Thread.Sleep(300);
            Port.Close();
            // Elapsed time is reported in seconds with two decimals; for example, 12340 ms gives
            // "12.34 seconds".
            SendOnCompleted((stopWatch.ElapsedMilliseconds / 1000.0f).ToString("0.00") + " seconds");
            return true;
        }
    }
}
