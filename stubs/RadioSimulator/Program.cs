// Stand-in for the amateur-radio transceiver that the program configures: this machine has no
// radio, so this console program plays it. socat joins its standard input and output to a
// pseudo-terminal that the program opens as a serial port. It keeps the radio's state (menus,
// band limits, memory channels, CW memories, mode, ML/MG, the tuner's L/C/HiZ), answers each
// query from that state and stores each set, in the reply forms the program's parsers accept.
// Usage: RadioSimulator.exe <uP serial number> <firmware version> [match seed]
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RadioSimulator
{
    internal static class Program
    {
        // Menu values keyed by the 3-digit menu and 4-digit sub-field, e.g. "0320000".
        private static readonly Dictionary<string, string> Menus = new Dictionary<string, string>();
        // Memory channel payloads (frequency, mode, step, NB, PRE, ATT, AGC, FIL) keyed by "p0cc".
        private static readonly Dictionary<string, string> Channels = new Dictionary<string, string>();
        private static string upSerial = "";
        private static string firmware = "";
        private static string mode = "2";
        private static string ml = "010";
        private static string mg = "010";
        // The tuner setting at which the simulated antenna is matched.
        private static int matchL;
        private static int matchC;

        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: RadioSimulator.exe <uP serial number> <firmware version> [match seed]");
                return 2;
            }
            upSerial = args[0];
            firmware = args[1];
            var random = args.Length > 2 ? new Random(int.Parse(args[2])) : new Random();
            matchL = random.Next(128);
            matchC = random.Next(256);
            SetDefaults();
            Log($"radio {upSerial} firmware {firmware}, antenna matched at L={matchL} C={matchC}");

            Stream input = Console.OpenStandardInput();
            Stream output = Console.OpenStandardOutput();
            var command = new StringBuilder();
            var buffer = new byte[256];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    char c = (char)buffer[i];
                    if (c == '\r' || c == '\n') continue;
                    if (c != ';') { command.Append(c); continue; }
                    string reply;
                    try { reply = Handle(command.ToString().Trim()); }
                    catch (Exception ex) { Log("bad command " + command + ": " + ex.Message); reply = null; }
                    command.Clear();
                    if (reply == null) continue;
                    byte[] bytes = Encoding.ASCII.GetBytes(reply + ";");
                    output.Write(bytes, 0, bytes.Length);
                    output.Flush();
                }
            }
            return 0;
        }

        private static void SetDefaults()
        {
            foreach (int m in new[] { 1, 4, 5, 10 }) Menus[Key(m)] = "05";
            Menus[Key(1)] = "10";
            foreach (int m in new[] { 2, 32, 33 }) Menus[Key(m)] = "0";
            Menus[Key(6)] = "128";
            foreach (int m in new[] { 23, 25, 27, 29 }) Menus[Key(m)] = "0000";
            foreach (int m in new[] { 24, 26, 28, 30 }) Menus[Key(m)] = "2400";
            foreach (int m in new[] { 70, 72, 73, 74, 78 }) Menus[Key(m)] = "0000";
            Menus[Key(75)] = "025";
            Menus[Key(80)] = "000";
            Menus[Key(83)] = "00000";
            for (int m = 14; m <= 17; m++) Menus[Key(m)] = "";
            int[,] bands = { { 1810, 2000 }, { 3500, 3800 }, { 5351, 5366 }, { 7000, 7200 }, { 10100, 10150 }, { 14000, 14350 },
                             { 18068, 18168 }, { 21000, 21450 }, { 24890, 24990 }, { 28000, 29700 }, { 50000, 52000 } };
            for (int b = 0; b < 11; b++)
            {
                Menus[$"079{b:D2}00"] = bands[b, 0].ToString("D5");
                Menus[$"079{b:D2}10"] = bands[b, 1].ToString("D5");
            }
            for (int p = 0; p <= 1; p++)
                for (int cc = 0; cc < 100; cc++)
                    Channels[$"{p}0{cc:D2}"] = "00000000000" + "2000020";
        }

        private static string Key(int menu) => menu.ToString("D3") + "0000";

        /// <summary>
        /// Returns the reply to one command (without its ';'), or null for a set or an unknown
        /// command.
        /// </summary>
        private static string Handle(string command)
        {
            if (command.Length == 0) return null;
            string upper = command.ToUpperInvariant();
            Log("<- " + command);

            if (upper == "SN") return "SN " + upSerial;
            if (upper == "FW") return "FW " + firmware;
            if (upper == "ID") return "ID" + firmware + " " + upSerial;

            if (upper.StartsWith("EX") && upper.Length >= 9)
            {
                string key = upper.Substring(2, 7);
                if (upper.Length == 9)
                    return "EX" + key + (Menus.TryGetValue(key, out string value) ? value : "0");
                // The value keeps its case: CW memories are text.
                Menus[key] = command.Substring(9);
                return null;
            }

            if (upper.StartsWith("MR") && upper.Length == 6)
                return Channels.TryGetValue(upper.Substring(2, 4), out string channel) ? "MR" + upper.Substring(2, 4) + channel : null;
            if (upper.StartsWith("MW") && upper.Length == 24)
            {
                Channels[upper.Substring(2, 4)] = upper.Substring(6);
                return null;
            }

            if (upper.StartsWith("MD"))
            {
                if (upper.Length == 2) return "MD" + mode;
                mode = upper.Substring(2, 1);
                return null;
            }
            if (upper.StartsWith("ML"))
            {
                if (upper.Length == 2) return "ML" + ml;
                ml = upper.Substring(2);
                return null;
            }
            if (upper.StartsWith("MG"))
            {
                if (upper.Length == 2) return "MG" + mg;
                mg = upper.Substring(2);
                return null;
            }
            if (upper.StartsWith("PB"))
            {
                Log("playing CW memory " + upper.Substring(2) + ": " + Menus[Key(13 + int.Parse(upper.Substring(2)))]);
                return null;
            }
            if (upper == "RM") return "RM2" + Swr().ToString("D4");
            // RM2 selects the SWR meter, the only meter this radio reports.
            return null;
        }

        /// <summary>
        /// SWR in meter segments 0-15, growing with the tuner's distance from the match point; the
        /// wrong impedance range adds to it.
        /// </summary>
        private static int Swr()
        {
            int.TryParse(Menus[Key(83)], out int tuner);
            int l = tuner & 0x7F;
            int c = (tuner >> 8) & 0xFF;
            int distance = Math.Abs(l - matchL) + Math.Abs(c - matchC) + ((tuner & 0x80) != 0 ? 40 : 0);
            return Math.Min(15, distance / 8);
        }

        private static void Log(string text)
        {
            Console.Error.WriteLine("[radio] " + text);
        }
    }
}
