using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PasscodeGen.Tests
{
    /// <summary>
    /// Starts the simulated transceiver behind a pseudo-terminal (socat) for one test; the test
    /// process must run with stubs' ptyioctl.so preloaded, as the README's test command does.
    /// </summary>
    public sealed class SimulatedRadio : IDisposable
    {
        private readonly Process socat;
        public string Port { get; }

        public SimulatedRadio(string upSerial = "UPTEST1", string firmware = "2.0.7")
        {
            // Under /dev like a USB cable, or the port tab takes the radio for unplugged; making
            // the link needs root.
            Port = Enumerable.Range(90, 10).Select(n => "/dev/ttyUSB" + n).First(p => !File.Exists(p));
            string simulator = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RadioSimulator.exe");
            socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={Port} \"EXEC:mono {simulator} {upSerial} {firmware} 7\"")
            { UseShellExecute = false, RedirectStandardError = true });
            // The simulator's log of every command is read and dropped.
            socat.BeginErrorReadLine();
            for (int i = 0; i < 100 && !File.Exists(Port); i++) Thread.Sleep(50);
            // The simulator's runtime needs a moment to start reading.
            Thread.Sleep(1500);
        }

        /// <summary>Opens the port with the program's own manager.</summary>
        public ComPortManager Connect(ComPortManager manager = null)
        {
            manager = manager ?? new ComPortManager();
            Assert.True(manager.Connect(Port, 9600));
            return manager;
        }

        /// <summary>
        /// The simulator's stored value of a menu, asked again past replies to other requests.
        /// </summary>
        public static string ReadMenu(ComPortManager manager, int menu)
        {
            string query = $"EX{menu:D3}0000", reply = null;
            // Asked off the UI thread, as the program asks, so that open forms can take the
            // received data on the UI thread meanwhile.
            Ui.WaitFor(() => (reply = Ui.Await(Task.Run(() => manager.SendCommandWithResponse(query + ";"))))?.StartsWith(query) == true);
            return reply?.Substring(query.Length).TrimEnd(';');
        }

        public void Dispose()
        {
            try { socat.Kill(); socat.WaitForExit(); } catch (InvalidOperationException) { }
            // Killed, socat leaves its link behind.
            File.Delete(Port);
        }
    }
}
