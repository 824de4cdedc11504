/*
 * Checks the reader's own requests through a fresh Reader. It then checks that a throwing listener
 * leaves the connection working, and finally that killing the reader process reaches both the
 * callback and a registered connection-status listener. The class itself serves as both listeners.
 */
using System.Threading;
using alvitia.nfc.DeviceManager;
using Xunit;

namespace NfcSdk.Tests
{
    /// <summary>The reader's own requests through UsbNfcDevice and the stand-in reader.</summary>
    public class ReaderTests : DeviceManager.onReceivePalTestChannelListener, DeviceManager.onReceiveConnectionStatusListener
    {
        private byte[] echoed;
        /// <summary>
        /// Released once by the echo listener; its maximum count is 1.
        /// </summary>
        private readonly Semaphore echo = new Semaphore(0, 1);
        /// <summary>
        /// Nullable, so "not heard yet" differs from a heard false.
        /// </summary>
        private bool? statusHeard;

        void DeviceManager.onReceivePalTestChannelListener.onReceivePalTestChannel(byte[] returnData)
        {
            echoed = returnData;
            echo.Release();
            // Thrown after the echo is recorded. Later in the test the device still answers and
            // reports no disconnection.
            throw new System.InvalidOperationException("a listener's own fault");
        }

        void DeviceManager.onReceiveConnectionStatusListener.onReceiveConnectionStatus(bool blnIsConnection)
        {
            statusHeard = blnIsConnection;
        }

        [Fact]
        public void ReaderControlsAnswer()
        {
            using Reader reader = new Reader();
            UsbNfcDevice device = reader.Device;
            Assert.Equal(1, device.getDeviceVersions());
            Assert.Equal(3.3, device.getDeviceBatteryVoltage(), 2);
            Assert.True(device.openBeep(50, 50, 3));
            Assert.True(device.closeBeep(0, 0, 0));

            // The Reader constructor started auto search, so it is on before the stop.
            Assert.True(device.AutoSearchCard);
            Assert.True(device.stoptAutoSearchCard());
            Assert.False(device.AutoSearchCard);
            Assert.True(device.startAutoSearchCard(200, 2));
            Assert.True(device.AutoSearchCard);

            Assert.True(device.closeRf());
            Assert.Equal(new byte[] { 0x43 }, device.OTACmd(new byte[] { 0x01, 0x02 }, 1000));
            // The OTA command also raises onReceiveOtaMode once.
            Assert.Equal(1, reader.Callback.Count("ota"));
            Assert.True(device.sendIDCardDataToDevice(new byte[] { 0x10, 0x20 }));

            device.requestPalTestChannel(new byte[] { 0xA5, 0x5A, 0x00 }, this);
            Assert.True(echo.WaitOne(1000));
            Assert.Equal(new byte[] { 0xA5, 0x5A, 0x00 }, echoed);
            Assert.Equal(1, device.getDeviceVersions());
            Assert.Equal(0, reader.Callback.Count("connected False"));

            Assert.Equal(1, reader.Callback.Count("connected True"));
            device.requestConnectionStatus(this);
            // Disposing kills socat and the reader process, which ends the connection.
            reader.StandIn.Dispose();
            Wait.Until(() => reader.Callback.Count("connected False") == 1, "the disconnection");
            Wait.Until(() => statusHeard == false, "the status listener to hear the disconnection");
            Assert.False(device.getConnection());
            device.close();
        }
    }
}
