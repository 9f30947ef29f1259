using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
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
        private readonly string folder = Path.Combine(Path.GetTempPath(), "radio-" + Guid.NewGuid().ToString("N"));

        public string Port { get; }

        public SimulatedRadio(string upSerial = "UPTEST1", string firmware = "2.0.7")
        {
            Directory.CreateDirectory(folder);
            Port = Path.Combine(folder, "ttyUSB9");
            string simulator = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RadioSimulator.exe");
            socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={Port} \"EXEC:mono {simulator} {upSerial} {firmware} 7\"")
            { UseShellExecute = false });
            for (int i = 0; i < 100 && !File.Exists(Port); i++) Thread.Sleep(50);
            // The simulator's runtime needs a moment to start reading.
            Thread.Sleep(1500);
        }

        public ComPortManager Connect()
        {
            var manager = new ComPortManager();
            Assert.True(manager.Connect(Port, 9600));
            return manager;
        }

        public void Dispose()
        {
            try { socat.Kill(); socat.WaitForExit(); } catch (InvalidOperationException) { }
            Directory.Delete(folder, true);
        }
    }
}
