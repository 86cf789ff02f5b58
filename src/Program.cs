/*
 * Picks the first enumerated serial port that answers an AT command, then monitors it for
 * caller-ID reports without end. Each report is printed and written to output.xml in the TEMP
 * directory, replacing what the file held before.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Sockets;


namespace modem_console
{
    class Program
    {
        static void Main(string[] args)
        {

            ModemAt modemDevice = new ModemAt();
            List<string> pd;

            pd = modemDevice.EnumDevices();
            int i = 0;
            if (pd.Count == 0)
            {
                System.Console.WriteLine("[!] Not devices found");
                // Waits for Enter so the message stays visible before the program exits.
                System.Console.ReadLine();
                return;
            }
            string resp;
            // Stays 0 when no port gives a non-empty reply, so the first port found is monitored
            // anyway.
            int lastDev=0;
            for (; i < pd.Count; i++)
            {
                System.Console.WriteLine("[+] Checking device " + pd[i]);
                modemDevice.SetDev(pd[i]);
                resp = modemDevice.SendCmd("AT");
                if (resp != null)
                {
                    if (resp != "")
                    {
                        lastDev = i;
                        break;
                    }
                }

            }
            modemDevice.SetDev(pd[lastDev]);
            System.Console.WriteLine("[+] Monitoring " + pd[lastDev]);
            string tempLog;
            tempLog = System.Environment.GetEnvironmentVariable("TEMP") + "\\output.xml";
            System.Console.WriteLine("[+] XML path:: " + tempLog);
            System.Console.WriteLine("[+] Looping... ");
            while (true)
            {
                // A failed open is retried at once, with no pause between attempts.
                if (modemDevice.NmbrResponse() != 0)
                {
                    System.Console.WriteLine("[!] ERROR:: " + modemDevice.GetError());
                    continue;
                }
                System.Console.WriteLine("[+] Saving to " + tempLog);
                modemDevice.RespToXml(tempLog, modemDevice.GetResp());
            }
        }
    }
}
