/*
 * Feeds hand-built reply frames straight into UsbNfcDevice.DataReceived while NFC_READER_PATH
 * names a path that doesn't exist, so no reader answers and each test controls every byte the
 * parser sees. Reply builds a frame of the command byte, a zero, the count of status and data
 * bytes, those bytes, and then a BCC over everything before it. The class is itself the version
 * and voltage listener and records into heard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using alvitia.nfc.Card;
using alvitia.nfc.DeviceManager;
using alvitia.nfc.DKException;
using alvitia.Tool;
using Xunit;

namespace NfcSdk.Tests
{
    /// <summary>
    /// Replies fed to DeviceManager.DataReceived as the HID transport hands them on, with no reader attached.
    /// </summary>
    public class ProtocolTests : DeviceManager.onReceiveVersionsDeviceListener, DeviceManager.onReceiveBatteryVoltageDeviceListener
    {
        private readonly List<string> heard = new List<string>();

        void DeviceManager.onReceiveVersionsDeviceListener.onReceiveVersionsDevice(byte versions) { heard.Add("version " + versions); }
        void DeviceManager.onReceiveBatteryVoltageDeviceListener.onReceiveBatteryVoltageDevice(double voltage) { heard.Add("voltage " + voltage); }

        private static byte[] Reply(int cmd, params byte[] statusAndData)
        {
            // Reply(0x72, 0x00, 0x05) gives 72 00 02 00 05 followed by the BCC of those five
            // bytes, six bytes in all.
            byte[] frame = new byte[] { (byte)cmd, 0, (byte)statusAndData.Length }.Concat(statusAndData).ToArray();
            return frame.Append(UtilTool.bcc_check(frame)).ToArray();
        }

        private static UsbNfcDevice DeviceWithoutReader()
        {
            // Set before the device is created, since the device takes its path from this
            // variable, as Reader relies on too.
            Environment.SetEnvironmentVariable("NFC_READER_PATH", "/nonexistent/hidraw");
            return new UsbNfcDevice();
        }

        [Fact]
        public void RepliesReachTheirListenersHoweverTheReportsCutThem()
        {
            UsbNfcDevice device = DeviceWithoutReader();
            device.requestVersionsDevice(this);
            device.requestBatteryVoltageDevice(this);

            byte[] version = Reply(0x72, 0x00, 0x05);
            // The six-byte frame arrives as 2, 2 and 2 bytes. Nothing is delivered until the last
            // part completes it, so partial frames are kept between calls.
            device.DataReceived(version.Take(2).ToArray());
            device.DataReceived(version.Skip(2).Take(2).ToArray());
            Assert.Empty(heard);
            device.DataReceived(version.Skip(4).ToArray());
            Assert.Equal(new[] { "version 5" }, heard);

            // Two frames in one call are both parsed, in order. 01 4A is 330, reported as 3.3;
            // listeners registered once also receive later replies.
            device.DataReceived(Reply(0x71, 0x00, 0x01, 0x4A).Concat(Reply(0x72, 0x00, 0x07)).ToArray());
            Assert.Equal(new[] { "version 5", "voltage 3.3", "version 7" }, heard);

            byte[] corrupt = Reply(0x72, 0x00, 0x09);
            // Index 3 is the status byte. Flipping it breaks the BCC, so the frame is dropped, and
            // the good frame after it is still parsed.
            corrupt[3] ^= 0x01;
            device.DataReceived(corrupt);
            device.DataReceived(Reply(0x72, 0x00, 0x08));
            Assert.Equal(new[] { "version 5", "voltage 3.3", "version 7", "version 8" }, heard);
            device.close();
        }

        [Fact]
        public void SearchRepliesSetAndClearTheCard()
        {
            UsbNfcDevice device = DeviceWithoutReader();
            Events events = new Events();
            device.CallBack = events;
            // A successful search reply with this card data makes getCard return a Topaz.
            device.DataReceived(Reply(0x63, 0x00, 0x0A, 0xC1, 0xD2, 0xE3, 0xF4, 0x0C, 0x00));
            Assert.IsType<Topaz>(device.getCard());
            // Status 01 clears the card, and the callback gets a failure with type 0.
            device.DataReceived(Reply(0x63, 0x01));
            Assert.Null(device.getCard());
            Assert.Equal(1, events.Count("card False 0"));

            // Status 00 with type 09 and no further data is still reported as a failure, never as
            // a success.
            device.DataReceived(Reply(0x63, 0x00, 0x09));
            Assert.Equal(1, events.Count("card False 9"));
            Assert.Equal(0, events.Count("card True 9"));
            device.close();
        }

        [Fact]
        public void OtaWaitsForTheCallersTimeout()
        {
            UsbNfcDevice device = DeviceWithoutReader();
            // OTACmd blocks on a background task with a 2000 ms timeout. The reply arrives about
            // 500 ms in, and ota.Result waits for the task to finish.
            System.Threading.Tasks.Task<byte[]> ota = System.Threading.Tasks.Task.Run(() => device.OTACmd(new byte[] { 0x01 }, 2000));
            System.Threading.Thread.Sleep(500);
            device.DataReceived(Reply(0x02, 0x00, 0x43));
            Assert.Equal(new byte[] { 0x43 }, ota.Result);
            device.close();
        }

        [Fact]
        public void RequestWithoutReaderThrowsDeviceNoResponse()
        {
            UsbNfcDevice device = DeviceWithoutReader();
            // With no reader, synchronous requests throw DeviceNoResponseException.
            Assert.Throws<DeviceNoResponseException>(() => device.getDeviceVersions());
            Assert.Throws<DeviceNoResponseException>(() => device.closeRf());
            device.close();
        }
    }
}
