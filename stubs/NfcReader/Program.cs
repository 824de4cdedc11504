// Stand-in for the USB HID NFC reader, a device we don't have; the tests and the demo start
// script run it under socat, which gives the SDK a device node (NFC_READER_PATH) to talk to.
//
// Usage: NfcReader CARDFILE [version] [voltage]
//   version: the firmware version byte (0x.. hex or decimal, default 0x01)
//   voltage: the battery voltage in volts (default 3.30)
// stdin:  the host's 65-byte output reports [0x00 report id][n][n bytes][padding], n <= 63
// stdout: 64-byte input reports [n][n bytes][padding], n <= 63
// The payloads form a byte stream of request frames [cmd][lenH][lenL][data][bcc], answered with
// reply frames [cmd+1][lenH][lenL][status][data][bcc] (bcc = XOR of all bytes before it).
// The one card it holds comes from the JSON card file, re-read whenever the file changes
// (a missing file means no card); see Card.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace NfcReader
{
    public static class Program
    {
        private static readonly object gate = new object();   // guards the state and stdout
        private static Stream output;
        private static Card card;                              // null: no card
        private static bool autoSearch;
        private static bool otaEntered;
        private static byte version = 0x01;
        private static double voltage = 3.30;

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: NfcReader CARDFILE [version] [voltage]");
                return 2;
            }
            string cardFile = Path.GetFullPath(args[0]);
            if (args.Length > 1 && args[1].Length > 0)
                version = args[1].StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? byte.Parse(args[1].Substring(2), NumberStyles.HexNumber) : byte.Parse(args[1]);
            if (args.Length > 2 && args[2].Length > 0)
                voltage = double.Parse(args[2], CultureInfo.InvariantCulture);

            output = Console.OpenStandardOutput();
            Stream input = Console.OpenStandardInput();
            string[] seen = { null, null };
            CheckCardFile(cardFile, seen);
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(100);
                    CheckCardFile(cardFile, seen);
                }
            }) { IsBackground = true }.Start();

            byte[] report = new byte[65];
            List<byte> stream = new List<byte>();
            while (true)
            {
                int got = 0;
                while (got < report.Length)
                {
                    int n = input.Read(report, got, report.Length - got);
                    if (n <= 0)
                        return 0;
                    got += n;
                }
                int len = Math.Min((int)report[1], 63);
                for (int i = 0; i < len; i++)
                    stream.Add(report[2 + i]);
                while (stream.Count >= 4)
                {
                    int total = 3 + ((stream[1] << 8) | stream[2]) + 1;
                    if (stream.Count < total)
                        break;
                    byte[] frame = stream.GetRange(0, total).ToArray();
                    stream.RemoveRange(0, total);
                    byte bcc = 0;
                    for (int i = 0; i < total - 1; i++)
                        bcc ^= frame[i];
                    if (bcc != frame[total - 1])
                    {
                        Log("dropped a frame with a bad bcc");
                        continue;
                    }
                    byte[] data = new byte[total - 4];
                    Array.Copy(frame, 3, data, 0, data.Length);
                    Log(string.Format("request 0x{0:X2}", frame[0]));
                    lock (gate)
                        Handle(frame[0], data);
                }
            }
        }

        /// <summary>Loads the card file when its time or size has changed (seen[0]); a file that
        /// can't be read is retried on the next poll and logged once (seen[1]).</summary>
        private static void CheckCardFile(string path, string[] seen)
        {
            FileInfo info = new FileInfo(path);
            string stamp = info.Exists ? info.LastWriteTimeUtc.Ticks + "/" + info.Length : "missing";
            if (stamp == seen[0])
                return;
            Card next = null;
            if (info.Exists)
            {
                try
                {
                    next = Card.Load(path);
                }
                catch (Exception e)
                {
                    if (stamp != seen[1])
                        Log("cannot read the card file: " + e.Message);
                    seen[1] = stamp;
                    return;
                }
            }
            seen[0] = stamp;
            lock (gate)
            {
                card = next;
                Log(next == null ? "no card" : "card of type " + next.Type + " placed");
                if (card != null && autoSearch)
                    ReportCard();
            }
        }

        private static void ReportCard()
        {
            card.Reported = true;
            Send(0x63, 0x00, card.FoundData());
        }

        private static void Handle(byte cmd, byte[] data)
        {
            byte reply = (byte)(cmd + 1);
            if (cmd == 0x63)
            {
                autoSearch = data.Length > 0 && data[0] != 0;
                Send(reply, (byte)(autoSearch ? 0x00 : 0x01), new byte[0]);
                if (autoSearch && card != null && !card.Reported)
                    ReportCard();
                return;
            }
            byte[] answer = Answer(cmd, data);
            if (answer == null)
                Send(reply, 0x01, new byte[0]);
            else
                Send(reply, 0x00, answer);
        }

        /// <summary>The reply data of a request; null means a failure status.</summary>
        private static byte[] Answer(byte cmd, byte[] data)
        {
            int type = card == null ? 0 : card.Type;
            switch (cmd)
            {
                case 0x00: // test channel
                    return data;
                case 0x01: // OTA
                    if (otaEntered)
                        return new byte[0];
                    otaEntered = true;
                    return new byte[] { 0x43 };
                case 0x32: // SAM-V init
                    return type == 2 ? card.Serial : null;
                case 0x33: // SAM-V APDU
                    return type == 2 ? card.SamVApdu(data) : null;
                case 0x38: // ID data to device
                case 0x6E: // RF off
                case 0x72: // beep
                case 0x91: // PSAM power down
                    return new byte[0];
                case 0x40:
                    return type == 4 ? card.MifareAuth(data) : null;
                case 0x41:
                    return type == 4 ? card.MifareExchange(data) : null;
                case 0x62: // activate
                    return card == null ? null : card.FoundData();
                case 0x6F:
                    return type == 1 || type == 7 ? card.CpuApdu(data) : null;
                case 0x70: // battery
                    int centivolts = (int)Math.Round(voltage * 100);
                    return new byte[] { (byte)(centivolts >> 8), (byte)centivolts };
                case 0x71:
                    return new byte[] { version };
                case 0x7F:
                    return type == 2 ? card.Bpdu(data) : null;
                case 0x90: // PSAM reset: TS, T0 with 4 historical bytes "PSAM"
                    return new byte[] { 0x3B, 0x04, 0x50, 0x53, 0x41, 0x4D };
                case 0x92: // PSAM APDU
                    if (data.Length == 5 && data[0] == 0x00 && data[1] == 0x84 && data[2] == 0x00 && data[3] == 0x00)
                        return Challenge(data[4]);
                    return Card.Sw(0x6D, 0x00);
                case 0xD0:
                    return type == 6 ? card.UltralightCommand(data) : null;
                case 0xD1:
                    return type == 6 ? card.UltralightLongRead(data) : null;
                case 0xD2:
                    return type == 6 ? card.UltralightLongWrite(data) : null;
                case 0xE0:
                case 0xE1:
                case 0xE2:
                case 0xE3:
                case 0xE4:
                case 0xE5:
                    return type == 5 ? card.Iso15693(cmd, data) : null;
                case 0xF0:
                    return type == 3 ? card.SuicaBalance : null;
                case 0xF1:
                    return type == 3 ? card.FeliCaRead(data) : null;
                case 0xF2:
                    return type == 3 ? card.FeliCaPart(data) : null;
                default:
                    return null;
            }
        }

        /// <summary>Le random bytes (Le 0 = 256) + 90 00.</summary>
        public static byte[] Challenge(byte le)
        {
            int n = le == 0 ? 256 : le;
            byte[] answer = new byte[n + 2];
            RandomNumberGenerator.Fill(answer.AsSpan(0, n));
            answer[n] = 0x90;
            answer[n + 1] = 0x00;
            return answer;
        }

        /// <summary>Writes one reply frame as 64-byte input reports and flushes.</summary>
        private static void Send(byte cmd, byte status, byte[] data)
        {
            int len = data.Length + 1;
            byte[] frame = new byte[len + 4];
            frame[0] = cmd;
            frame[1] = (byte)(len >> 8);
            frame[2] = (byte)len;
            frame[3] = status;
            Array.Copy(data, 0, frame, 4, data.Length);
            for (int i = 0; i < frame.Length - 1; i++)
                frame[frame.Length - 1] ^= frame[i];
            for (int off = 0; off < frame.Length; off += 63)
            {
                byte[] report = new byte[64];
                int n = Math.Min(63, frame.Length - off);
                report[0] = (byte)n;
                Array.Copy(frame, off, report, 1, n);
                output.Write(report, 0, report.Length);
            }
            output.Flush();
        }

        private static void Log(string line)
        {
            Console.Error.WriteLine("NfcReader: " + line);
        }
    }
}
