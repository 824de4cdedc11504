/*
 * Reads an ID card through a fresh Reader. The SDK takes the service address from IDCLOUD_SERVER
 * when a card is read and reports data, progress and failures through the Events callback. The
 * second test changes the variable after the Reader exists, first unset and then a closed port,
 * and expects a different failure message each time.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace NfcSdk.Tests
{
    /// <summary>An ID card found by the stand-in reader, read through the stand-in cloud service.</summary>
    public class IdCardTests
    {
        [Fact]
        public void IdCardDataCarriesTheNameFromTheCard()
        {
            using StandInCloud cloud = new StandInCloud();
            // Set before the Reader is made. Being process-wide, it stays set for later tests
            // unless they clear it.
            Environment.SetEnvironmentVariable("IDCLOUD_SERVER", cloud.Address);
            using Reader reader = new Reader();
            reader.StandIn.PlaceCard(StandInReader.Sample("idcard").Replace("张三", "欧阳娜娜"));
            Wait.Until(() => reader.Callback.Count("id ") == 1, "the ID card data");
            Assert.Equal("欧阳娜娜", reader.Callback.IdCardData.Name);
            Assert.Equal("schedule 100", reader.Callback.Last("schedule"));
            Assert.Equal(0, reader.Callback.Count("exception"));
        }

        [Fact]
        public void IdCardReadWithoutTheServiceReportsWhy()
        {
            using Reader reader = new Reader();
            Environment.SetEnvironmentVariable("IDCLOUD_SERVER", null);
            reader.StandIn.PlaceCard(StandInReader.Sample("idcard"));
            Wait.Until(() => reader.Callback.Count("exception") == 1, "the failure");
            Assert.Contains("IDCLOUD_SERVER", reader.Callback.Last("exception"));

            // The OS picks a free loopback port, and the listener is stopped before the card is
            // placed, so connecting there is refused.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Environment.SetEnvironmentVariable("IDCLOUD_SERVER", probe.LocalEndpoint.ToString());
            probe.Stop();
            reader.StandIn.PlaceCard(StandInReader.Sample("idcard").Replace("张三", "王五"));
            Wait.Until(() => reader.Callback.Count("exception") == 2, "the failure");
            Assert.Contains("无法连接", reader.Callback.Last("exception"));
            // Neither failure delivers any ID data.
            Assert.Equal(0, reader.Callback.Count("id "));
        }
    }
}
