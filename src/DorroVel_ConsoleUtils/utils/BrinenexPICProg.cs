/*
 * Programs a device over a serial port: ReadID asks for the ID reply and maps it to a family, and
 * each memRow collects the words of one program, EEPROM or config row and sends them. A row must
 * be filled with InsertData, packed by FormatData into the send buffer, then sent by SendData,
 * which expects one acknowledge byte back.
 */
using System;
using System.IO.Ports;

namespace DorroVel.utils
{
    //
    // PC side of the serial bootloader, one byte command then a 3-byte address (low byte first)
    //
    public class BrinenexPICProg
    {
        private const byte CommandNack = 0x00;
        private const byte CommandAck = 0x01;
        private const byte CommandWritePM = 0x03;
        private const byte CommandWriteEE = 0x05;
        private const byte CommandWriteCM = 0x07;
        private const byte CommandReadID = 0x09;

        public enum eFamily
        {
            UNKNOWN,
            dsPIC30F,
            dsPIC33F,
            PIC24F
        }

        //
        // Value of one hex digit
        //
        public static ushort CharToUShort(char c)
        {
            // 'B' or 'b' gives 11; a non-hex character throws FormatException.
            return Convert.ToUInt16(c.ToString(), 16);
        }

        //
        // Read DEVID and DEVREV (8 bytes) and map DEVID to the family
        //
        public static eFamily ReadID(SerialPort port)
        {
            try
            {
                byte[] id = new byte[8];
                port.Write(new byte[] { CommandReadID }, 0, 1);
                for (int i = 0; i < id.Length; i++)
                    id[i] = (byte)port.ReadByte();

                // PIC24FJ GA002/GA004 devices
                int devId = id[0] | (id[1] << 8);
                // DEVID is the first two reply bytes, low first, so 0x46, 0x04 gives 0x0446 and
                // PIC24F.
                if ((devId >= 0x0444 && devId <= 0x0447) || (devId >= 0x044C && devId <= 0x044F))
                    return eFamily.PIC24F;
            }
            catch
            {
            }
            // Any other DEVID, and any exception from the write or the reads such as a timeout,
            // ends here.
            return eFamily.UNKNOWN;
        }

        public class memRow
        {
            public enum eType
            {
                Program,
                EEprom,
                Config
            }

            private eType type;
            private uint startAddress;
            private int rowSize;
            private bool empty = true;

            // Two bytes for each address, as they stand in the hex file
            private byte[] data;

            // The bytes to send
            private byte[] buffer;

            public memRow(eType type, uint startAddress, int rowNumber, eFamily family)
            {
                this.type = type;
                if (type == eType.Program)
                    rowSize = (family == eFamily.dsPIC30F) ? 32 : 512;
                else if (type == eType.EEprom)
                    rowSize = 16;
                else
                    rowSize = 1;
                // Rows are consecutive, each spanning rowSize*2 addresses, so program row 2 with
                // rowSize 512 starts 0x800 past the base.
                this.startAddress = startAddress + (uint)(rowNumber * rowSize * 2);

                // Two bytes for each of the rowSize*2 addresses; bytes never inserted are sent as
                // 0xFF.
                data = new byte[rowSize * 4];
                for (int i = 0; i < data.Length; i++)
                    data[i] = 0xFF;
            }

            public bool InsertData(uint address, string data)
            {
                if ((address < startAddress) || (address >= startAddress + (uint)(rowSize * 2)))
                    return false;

                // With startAddress 0x800, address 0x803 lands at offset 6; data needs at least
                // four hex characters or Substring throws.
                int offset = (int)(address - startAddress) * 2;
                this.data[offset] = Convert.ToByte(data.Substring(0, 2), 16);
                this.data[offset + 1] = Convert.ToByte(data.Substring(2, 2), 16);
                empty = false;
                return true;
            }

            //
            // Program: L, M from the even address and U from the odd one; EEprom and Config: L, H
            //
            public void FormatData()
            {
                // Keeps the first three bytes of each four-byte group for program rows and the
                // first two otherwise, so a 32-unit program row packs into 96 bytes.
                int width = (type == eType.Program) ? 3 : 2;
                buffer = new byte[rowSize * width];
                for (int i = 0; i < rowSize; i++)
                    for (int j = 0; j < width; j++)
                        buffer[i * width + j] = data[i * 4 + j];
            }

            public bool IsEmpty()
            {
                return empty;
            }

            public void SendData(SerialPort port)
            {
                // FormatData must run before a non-empty row is sent, or buffer is still null and
                // the write throws.
                if (empty)
                    return;

                byte command = CommandWritePM;
                if (type == eType.EEprom)
                    command = CommandWriteEE;
                else if (type == eType.Config)
                    command = CommandWriteCM;

                // 0x012345 goes out as 0x45, 0x23, 0x01; the casts drop any address bits above 23.
                byte[] header = { command, (byte)startAddress, (byte)(startAddress >> 8), (byte)(startAddress >> 16) };
                port.Write(header, 0, header.Length);
                port.Write(buffer, 0, buffer.Length);

                // Blocks until a byte arrives or the port's read timeout throws.
                int answer = port.ReadByte();
                if (answer != CommandAck)
                    throw new Exception((answer == CommandNack ? "NACK" : "No ACK") + " for the row at 0x" + startAddress.ToString("x6"));
            }
        }
    }
}
