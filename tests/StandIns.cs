/*
 * Test helpers that run the programs the tests talk to as child processes. StandInReader puts
 * NfcReader.dll behind socat at a pseudo-terminal link and hands it a card file, StandInCloud runs
 * IdCloudServer.dll on a free port, and Demo runs ConsoleApp1.dll. Reader joins a UsbNfcDevice to
 * a StandInReader the way the demo does, Events keeps SDK callbacks as strings searchable by
 * prefix, and Wait polls a condition until it holds or a timeout fails the test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using alvitia.nfc.DeviceManager;
using alvitia.nfc.DKCloudID;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NfcSdk.Tests
{
    /// <summary>
    /// Runs the stand-in reader under socat at a fresh device node, watching a card file in a fresh folder.
    /// </summary>
    public sealed class StandInReader : IDisposable
    {
        /// <summary>
        /// The test output folder, where the three programs' DLLs are expected beside the test
        /// assembly.
        /// </summary>
        public static readonly string Bin = AppContext.BaseDirectory;
        /// <summary>
        /// Resolved four levels up from the output folder, so it depends on the depth of the build
        /// output.
        /// </summary>
        public static readonly string Cards = Path.Combine(Bin, "../../../../stubs/cards");

        /// <summary>
        /// A fresh temporary folder per instance keeps each reader's device link and card file
        /// apart.
        /// </summary>
        public readonly string Dir = Directory.CreateTempSubdirectory("nfc-test").FullName;
        public string DevicePath => Path.Combine(Dir, "hidraw");
        public string CardFile => Path.Combine(Dir, "card.json");
        private readonly Process socat;
        private readonly StringBuilder log = new StringBuilder();

        /// <summary>
        /// A non-null card is written before the process starts, so it is on the reader from the
        /// first search; null starts with no card.
        /// </summary>
        public StandInReader(string cardJson)
        {
            if (cardJson != null)
            {
                PlaceCard(cardJson);
            }
            ProcessStartInfo start = new ProcessStartInfo("socat") { RedirectStandardError = true };
            // socat makes a pseudo-terminal linked at DevicePath in raw mode with echo off, so
            // bytes pass unaltered. EXEC runs the reader with the card file path as its argument,
            // wired to that terminal.
            start.ArgumentList.Add("PTY,link=" + DevicePath + ",raw,echo=0");
            start.ArgumentList.Add("EXEC:dotnet " + Path.Combine(Bin, "NfcReader.dll") + " " + CardFile);
            socat = Process.Start(start);
            // Only standard error is captured, and that is what Log returns.
            socat.ErrorDataReceived += (s, e) => { lock (log) { log.AppendLine(e.Data); } };
            socat.BeginErrorReadLine();
            // The SDK can open the link only after socat has created it.
            Wait.Until(() => File.Exists(DevicePath), "the stand-in reader's device node");
        }

        /// <summary>What the stand-in reader logged: one line per request.</summary>
        public string Log
        {
            get { lock (log) { return log.ToString(); } }
        }

        public void PlaceCard(string cardJson)
        {
            // Written to a side file and then moved over the card file, so the reader never reads
            // a half-written card.
            File.WriteAllText(CardFile + ".new", cardJson);
            File.Move(CardFile + ".new", CardFile, true);
        }

        public static string Sample(string name)
        {
            return File.ReadAllText(Path.Combine(Cards, name + ".json"));
        }

        public void Dispose()
        {
            // Kills socat together with its child reader, then removes the folder and the card
            // file in it.
            socat.Kill(true);
            socat.WaitForExit();
            if (Directory.Exists(Dir))
            {
                Directory.Delete(Dir, true);
            }
        }
    }

    /// <summary>
    /// Runs the stand-in ID-card cloud service on a free port of 127.0.0.1.
    /// </summary>
    public sealed class StandInCloud : IDisposable
    {
        public readonly string Address;
        private readonly Process server;

        public StandInCloud()
        {
            // Port 0 makes the OS pick a free port. The listener is stopped at once so that the
            // server can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Address = "127.0.0.1:" + port;
            server = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(StandInReader.Bin, "IdCloudServer.dll") + " " + port) { RedirectStandardError = true });
            // Polls by connecting until the server accepts.
            Wait.Until(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } }, "the stand-in cloud service");
        }

        public void Dispose()
        {
            server.Kill(true);
            server.WaitForExit();
        }
    }

    /// <summary>
    /// A UsbNfcDevice joined to a stand-in reader as the demo joins it: created, given a callback,
    /// and, once connected, auto search started. Place() puts a card on the reader and returns the
    /// card object the SDK made for it.
    /// </summary>
    public sealed class Reader : IDisposable
    {
        public readonly StandInReader StandIn;
        public readonly UsbNfcDevice Device;
        public readonly Events Callback = new Events();

        public Reader()
        {
            StandIn = new StandInReader(null);
            // Set before the UsbNfcDevice is created, which takes its device path from it.
            Environment.SetEnvironmentVariable("NFC_READER_PATH", StandIn.DevicePath);
            Device = new UsbNfcDevice();
            Device.CallBack = Callback;
            // Auto search is started only after the connection is up.
            Wait.Until(() => Device.getConnection(), "the connection to the stand-in reader");
            Assert.True(Device.startAutoSearchCard(200, 2));
        }

        public T Place<T>(string cardJson) where T : class
        {
            // The earlier card object is kept so that a card of the same type left by a previous
            // Place, compared by reference, isn't returned as the new one.
            object old = Device.getCard();
            StandIn.PlaceCard(cardJson);
            Wait.Until(() => Device.getCard() is T && Device.getCard() != old, "the card to be found");
            return (T)Device.getCard();
        }

        public void Dispose()
        {
            // The device is closed before its reader process is killed.
            Device.close();
            StandIn.Dispose();
        }
    }

    /// <summary>Records the callbacks the SDK delivers.</summary>
    public sealed class Events : DeviceManagerCallback
    {
        /// <summary>
        /// Locked because callbacks may arrive from other threads while a test counts them.
        /// </summary>
        private readonly List<string> events = new List<string>();
        public IDCardData IdCardData;

        public void Add(string e)
        {
            lock (events) { events.Add(e); }
        }

        /// <summary>
        /// Matches by prefix, so "connected" alone would count both states, and "id " with its
        /// space counts only ID data events.
        /// </summary>
        public int Count(string prefix)
        {
            lock (events) { return events.FindAll(e => e.StartsWith(prefix)).Count; }
        }

        public string Last(string prefix)
        {
            lock (events) { return events.FindLast(e => e.StartsWith(prefix)); }
        }

        public override void onReceiveConnectionStatus(bool blnIsConnection) { Add("connected " + blnIsConnection); }
        /// <summary>
        /// Only the success flag and the card type are kept.
        /// </summary>
        public override void onReceiveRfnSearchCard(bool blnIsSus, int cardType, byte[] bytCardSn, byte[] bytCarATS) { Add("card " + blnIsSus + " " + cardType); }
        public override void onReceiveSamVIdSchedule(int rate) { Add("schedule " + rate); }
        public override void onReceiveSamVIdException(string msg) { Add("exception " + msg); }
        /// <summary>
        /// Keeps the latest ID data for tests to inspect.
        /// </summary>
        public override void onReceiveIDCardData(IDCardData idCardData) { IdCardData = idCardData; Add("id " + idCardData.Name); }
        public override void onReceiveOtaMode() { Add("ota"); }
    }

    /// <summary>Runs the demo program as a process against a stand-in reader and reads what it prints.</summary>
    public sealed class Demo : IDisposable
    {
        public readonly Process Process;
        private readonly StringBuilder output = new StringBuilder();

        public Demo(StandInReader reader, string cloud = null)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(StandInReader.Bin, "ConsoleApp1.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // Set in the child's environment only, not in the test process.
            start.Environment["NFC_READER_PATH"] = reader.DevicePath;
            start.Environment["IDCLOUD_SERVER"] = cloud;
            Process = Process.Start(start);
            // Each output line is appended under the same lock the Output property takes.
            Process.OutputDataReceived += (s, e) => { lock (output) { output.AppendLine(e.Data); } };
            Process.BeginOutputReadLine();
        }

        public string Output
        {
            get { lock (output) { return output.ToString(); } }
        }

        /// <summary>
        /// Waits up to 15 s for each text in turn. Because the whole output is searched, order
        /// isn't checked, and text printed earlier matches at once; on timeout the failure message
        /// shows all output.
        /// </summary>
        public void Expect(params string[] texts)
        {
            foreach (string text in texts)
            {
                Stopwatch watch = Stopwatch.StartNew();
                while (!Output.Contains(text))
                {
                    Assert.True(watch.ElapsedMilliseconds < 15000, "the demo did not print " + text + "; it printed:\n" + Output);
                    Thread.Sleep(20);
                }
            }
        }

        public void Close()
        {
            // The demo is expected to end on reading "close" from its input, within 10 s and with
            // exit code 0.
            Process.StandardInput.WriteLine("close");
            Assert.True(Process.WaitForExit(10000), "the demo did not end on close");
            Assert.Equal(0, Process.ExitCode);
        }

        public void Dispose()
        {
            // Kills the demo only if it is still running, as after an assertion failed before
            // Close.
            if (!Process.HasExited)
            {
                Process.Kill(true);
            }
        }
    }

    public static class Wait
    {
        /// <summary>
        /// Checks the condition before the first pause, so one that is already true returns at
        /// once. Otherwise it polls every 20 ms and fails with the given description after
        /// timeoutMs.
        /// </summary>
        public static void Until(Func<bool> condition, string what, int timeoutMs = 15000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }
    }
}
