/*
 * Finds the serial port on which the microcontroller answers a handshake. It tries the last
 * remembered port first and then every other port the system reports. The remembered name is
 * loaded and saved through XmlSaveLoad as a Communication object. Each candidate is opened at
 * 57600 baud with 8 data bits, no parity and one stop bit; its RTS line is pulsed and the reply is
 * checked. Progress and failures are raised through the static events with a null sender.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace DorroVel.utils
{
    public class BoardUtils
    {
        public static SerialPort Port { get; private set; }

        /// <summary>
        /// A reply counts as a handshake if it contains either sequence anywhere, so a bare CRLF
        /// alone is enough.
        /// </summary>
        private static string HandshakeSequence0 = "#$";
        private static string HandshakeSequence1 = "\r\n";

        public class ProgressEventArgs : EventArgs
        {
            public string Message { get; set; }
        }

        public static event EventHandler<ProgressEventArgs> OnProgressHandler;
        public static event EventHandler<ProgressEventArgs> OnErrorHandler;

        private static void OnProgress(string message)
        {
            if (OnProgressHandler != null)
                OnProgressHandler(null, new ProgressEventArgs() { Message = message });
        }
        private static void OnError(string message)
        {
            if (OnErrorHandler != null)
                OnErrorHandler(null, new ProgressEventArgs() { Message = message });
        }

        public static string DetectBoard()
        {
            // Starts as null and holds the remembered port once one is loaded. During the loop it
            // holds the port currently being probed.
            string serialPortName = null;
            try
            {
                List<string> detectPortList = new List<string>();

                string xmlPath = SysUtils.GetCommunicationXmlFile();
                Communication board = XmlSaveLoad.LoadXml<Communication>(xmlPath);
                // When no setting loads, an empty Communication is used; its PortName is null, so
                // any port found later differs from it and gets saved.
                if (board != null)
                {
                    OnProgress("Last communication port is " + board.PortName + "\r\n");
                    serialPortName = board.PortName;
                    detectPortList.Add(serialPortName);
                }
                else
                    board = new Communication();

                string[] portNames = SerialPort.GetPortNames();
                // With no ports present, the remembered name, or null, is returned without being
                // probed.
                if (portNames.Length == 0)
                {
                    Console.WriteLine("***No Port is detected.\nPlease connecte the board to USB port.***");
                    OnError("No Port is detected.\nPlease connecte the board to USB port.\r\n");
                    return serialPortName;
                }

                // Skipping the remembered name avoids probing it twice. A remembered port that is
                // no longer listed is still tried first.
                foreach (string portName in portNames)
                    if (portName != serialPortName)
                        detectPortList.Add(portName);

                foreach (string tmpPortName in detectPortList)
                {
                    try
                    {
                        serialPortName = tmpPortName;
                        OnProgress("Checking MCU on " + serialPortName + "...");
                        Port = new SerialPort(serialPortName, 57600, Parity.None, 8, StopBits.One);
                        Port.Open();
                        // Stale input is discarded, then RTS is held high for about 50 ms and
                        // released. Only what arrives during the following 150 ms is checked for
                        // the handshake.
                        Port.ReadExisting();
                        Thread.Sleep(10);
                        Port.RtsEnable = true;
                        Port.ReadExisting();
                        Thread.Sleep(50);
                        Port.RtsEnable = false;
                        Thread.Sleep(150);
                        string result = Port.ReadExisting();
                        if (result.Contains(HandshakeSequence0) || result.Contains(HandshakeSequence1))
                        {
                            Console.WriteLine("HandShake Passed");
                            OnProgress("The MCU is connected to the " + serialPortName + "\r\n");

                            // The settings file is rewritten only when the answering port differs
                            // from the remembered one.
                            if (tmpPortName != board.PortName)
                            {
                                Communication newBoard = new Communication()
                                {
                                    PortName = tmpPortName
                                };
                                XmlSaveLoad.SaveXml<Communication>(newBoard, xmlPath);
                            }

                            Port.Close();
                            Port.Dispose();
                            Port = null;
                            return serialPortName;
                        }
                        else
                            OnError("Not found!\r\n");

                        Port.Close();
                        Port.Dispose();
                        Port = null;
                    }
                    catch
                    {
                        // Any exception while opening or probing a port reports it and moves on to
                        // the next candidate.
                        OnError("The " + serialPortName + " cannot be opened. It might be using by another application.\r\n");
                    }
                }
            }
            catch
            {
                // An exception outside the per-port probes, such as one from the settings calls,
                // ends detection with null.
                OnError("Board detection error!\r\n");
                return null;
            }

            // Reached only when every candidate failed the handshake or could not be opened.
            OnError("The MCU is not detected!\r\n");
            return null;
        }
    }
}
