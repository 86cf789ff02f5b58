/*
 * Runs the modem console program end to end under mono in a fresh temp folder, next to a Python
 * modem stub, with a stubs library preloaded through the environment. The first test waits for the
 * stub to create COM3. It then polls the program's output.xml until the second caller number
 * appears and checks that the first is absent. Other tests check the exit message when no device
 * exists, and call ModemAt directly on a port path that was never created.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace modem_console
{
    public class ModemConsoleTests
    {
        static string NewFolder()
        {
            // The "N" format gives 32 hex digits without hyphens, so each test gets its own folder
            // and tests never share output.xml or COM3.
            string dir = Path.Combine(Path.GetTempPath(), "modem_console_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static string StubsFolder()
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test binary folder to the nearest ancestor that has a stubs
            // subfolder; if none has one, Parent becomes null and reading FullName throws.
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "stubs");
        }

        static Process Start(string file, string arguments, string dir)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments);
            info.WorkingDirectory = dir;
            // Redirecting standard streams and setting EnvironmentVariables both require
            // UseShellExecute to be false.
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["TEMP"] = dir;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(StubsFolder(), "ptyctl.so");
            return Process.Start(info);
        }

        static Process StartProgram(string dir)
        {
            // Quoting keeps an assembly path with spaces as a single mono argument.
            return Start("mono", "\"" + typeof(ModemAt).Assembly.Location + "\"", dir);
        }

        [Fact]
        public void MonitorsModemAndSavesLatestCaller()
        {
            string dir = NewFolder();
            string xmlPath = Path.Combine(dir, "output.xml");
            Process modem = Start("python3", "\"" + Path.Combine(StubsFolder(), "fake_modem.py") + "\" COM3 5551234 5559876", dir);
            try
            {
                // Waits at most 50 × 100 ms = 5 s for the stub to create COM3, and starts the
                // program even if the file never appears.
                for (int i = 0; i < 50 && !File.Exists(Path.Combine(dir, "COM3")); i++)
                {
                    Thread.Sleep(100);
                }
                Process program = StartProgram(dir);
                string resp = null;
                // Polls once a second for up to 60 s. Load or Element throws while the file is
                // missing or partly written, so those errors are swallowed and the loop retries.
                for (int i = 0; i < 60 && (resp == null || !resp.Contains("5559876")); i++)
                {
                    Thread.Sleep(1000);
                    try
                    {
                        resp = XDocument.Load(xmlPath).Root.Element("resp").Value;
                    }
                    catch (Exception)
                    {
                    }
                }
                // Killing first lets ReadToEnd return, because the output pipe reaches its end
                // only when the process exits.
                program.Kill();
                Assert.Contains("[+] Monitoring COM3", program.StandardOutput.ReadToEnd());
                Assert.Contains("NMBR = 5559876", resp);
                Assert.DoesNotContain("5551234", resp);
            }
            finally
            {
                modem.Kill();
            }
        }

        [Fact]
        public void EndsWhenNoDeviceIsFound()
        {
            Process program = StartProgram(NewFolder());
            // Closing stdin makes any read from it return end of stream instead of blocking the
            // test.
            program.StandardInput.Close();
            Assert.True(program.WaitForExit(60000));
            Assert.Contains("[!] Not devices found", program.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void ReportsPortThatCannotBeOpened()
        {
            ModemAt modemDevice = new ModemAt();
            modemDevice.SetDev(Path.Combine(NewFolder(), "COM3"));
            // The folder is empty, so the port cannot be opened; the test expects -1, a null
            // reply, and a non-empty error message.
            Assert.Equal(-1, modemDevice.NmbrResponse());
            Assert.Null(modemDevice.SendCmd("AT"));
            Assert.False(string.IsNullOrEmpty(modemDevice.GetError()));
        }
    }
}
