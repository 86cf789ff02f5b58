/*
 * Talks to a modem over a serial port with AT commands: it finds COM ports that can be opened,
 * sends single commands and waits for caller-ID reports. Each call opens its own port on the name
 * stored by SetDev and closes it before returning, so SetDev must come before SendCmd or
 * NmbrResponse. A failed open stores the exception message for GetError. The last caller-ID text
 * is kept for GetResp and can be written to an XML file.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

using System.Xml;
using System.Xml.Linq;

namespace modem_console
{
    class ModemAt
    {
        /// <summary>
        /// Port name used by SendCmd and NmbrResponse; it stays null until SetDev is called.
        /// </summary>
        string device;
        /// <summary>
        /// Last chunk read by NmbrResponse; after a successful call it is the chunk that holds
        /// NMBR.
        /// </summary>
        string strRecv;
        /// <summary>
        /// Message of the last failed port open; it is not cleared when a later open succeeds, so
        /// it may be stale.
        /// </summary>
        string strError;
        public void SetDev(string dev)
        {
            device = dev;
        }

        /// <summary>
        /// Returns null when the port cannot be opened, an empty string when nothing arrived within
        /// the second after writing, and otherwise the raw reply text.
        /// </summary>
        public string SendCmd(string cmd)
        {
            SerialPort _serialPort = new SerialPort(device, 9600, Parity.None, 8, StopBits.One);
            _serialPort.RtsEnable = true;
            _serialPort.DtrEnable = true;
            _serialPort.WriteBufferSize = 3000;
            try
            {
                _serialPort.Open();
            }
            catch (Exception a) when (a is System.IO.IOException || a is UnauthorizedAccessException) { 
                strError = a.Message;
                return null;
            }

            Thread.Sleep(1000);
            // A carriage return is added before WriteLine's own line ending, so the command gets
            // the terminator modems expect.
            _serialPort.WriteLine(cmd + (char)(13));
            Thread.Sleep(1000);
            var t = _serialPort.ReadExisting();
            _serialPort.Close();
            return t;
        }

        public List<string> EnumDevices()
        {
            List<string> toReturn = new List<string>();
            // Only COM2 to COM99 are tried, and a port counts as found when it opens, whether or
            // not a modem is behind it.
            for (int i = 2; i < 100; i++)
            {
                string portName = "COM" + Convert.ToString(i);
                SerialPort _serialPort = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
                _serialPort.RtsEnable = true;
                _serialPort.DtrEnable = true;
                _serialPort.WriteBufferSize = 3000;

                bool answer = true;
                try
                {
                    _serialPort.Open();
                }
                catch (Exception)
                {
                    answer = false;
                }
                if (answer)
                {
                    toReturn.Add(portName);
                }
                _serialPort.Close();
            }
            return toReturn;
        }

        public String GetError()
        {
            return strError;
        }

        /// <summary>
        /// Overwrites fullPath with a modem element holding one resp element, and returns true on
        /// every path that does not throw.
        /// </summary>
        public bool RespToXml(string fullPath, string cmd)
        {
            XmlWriter writer = XmlWriter.Create(fullPath);
            XElement tag = new XElement("modem",
                new XElement("resp", cmd));
            tag.WriteTo(writer);
            writer.Close();
            return true;
        }

        public string GetResp()
        {
            return strRecv;
        }

        public int NmbrResponse()
        {
            SerialPort _serialPort = new SerialPort(device, 9600, Parity.None, 8, StopBits.One);
            _serialPort.RtsEnable = true;
            _serialPort.DtrEnable = true;
            _serialPort.WriteBufferSize = 3000;
            try
            {
                _serialPort.Open();
            }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
            {
                strError = e.Message;
                return (-1);
            }
            _serialPort.WriteLine("AT+VCID=1" + (char)(13));
            strRecv = null;
            // Polls once a second with no timeout, so the call blocks until NMBR arrives. Each
            // read replaces strRecv, so afterwards it holds only the chunk that contains NMBR.
            while (true)
            {
                Thread.Sleep(1000);
                strRecv = _serialPort.ReadExisting();
                if (strRecv != null)
                {
                    if (strRecv.Length > 0)
                    {
                        Console.WriteLine("[+] RESP:: " + strRecv);
                        if (strRecv.Contains("NMBR"))
                        {
                            break;
                        }
                    }
                }

            }
            _serialPort.Close();
            return 0;
        }

        public int toXml()
        {
            return 0;
        }
    }
}
