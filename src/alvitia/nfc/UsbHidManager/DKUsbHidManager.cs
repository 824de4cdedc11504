/*
 * Talks to the reader through a hidraw device node using fixed-size reports. Initial starts a
 * background thread that tries to reopen the node every 500 ms while no device is open, signals
 * connection changes through isConnectedFunc and passes each input report's data to
 * pushReceiveData. sendDataLen splits outgoing data into output reports on the same stream. The
 * thread, sendDataLen and close share device under lock(this), and close stops the loop through
 * the volatile flag.
 */
using System;
using System.IO;
using System.Threading;

namespace alvitia.nfc.UsbHidManager
{
    /// <summary>
    /// USB HID 通讯：读卡器的 Linux hidraw 设备节点，路径取自环境变量 NFC_READER_PATH（默认 /dev/hidraw0）
    /// 输出报告 65 字节：[0x00 报告ID][n][n 字节数据][补0]；输入报告 64 字节：[n][n 字节数据][补0]
    /// </summary>
    public class DKUsbHidManager
    {
        private const int OUTPUT_REPORT_LEN = 65;
        private const int INPUT_REPORT_LEN = 64;
        private const int RECONNECT_INTERVAL_MS = 500;

        /// <summary>
        /// 收到输入报告中的数据
        /// </summary>
        public Action<byte[]> pushReceiveData;

        /// <summary>
        /// 连接状态变化
        /// </summary>
        public Action<bool> isConnectedFunc;

        private readonly string devicePath = Environment.GetEnvironmentVariable("NFC_READER_PATH") ?? "/dev/hidraw0";
        private FileStream device;
        private volatile bool closed;

        /// <summary>
        /// 启动后台线程：未连接时每 500 毫秒尝试打开设备节点，连接后读取输入报告
        /// </summary>
        public void Initial()
        {
            Thread thread = new Thread(watch);
            thread.IsBackground = true;
            thread.Start();
        }

        private void watch()
        {
            while (!closed)
            {
                // The sleep comes before each attempt, so the first open happens 500 ms after
                // Initial, and a lost device is retried 500 ms after it drops.
                Thread.Sleep(RECONNECT_INTERVAL_MS);
                FileStream stream;
                try
                {
                    // A buffer size of 0 turns off FileStream buffering, so each Read and Write
                    // call goes straight to the node as one report.
                    stream = new FileStream(devicePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);
                }
                catch (Exception)
                {
                    continue;
                }
                device = stream;
                isConnectedFunc?.Invoke(true);
                try
                {
                    byte[] report = new byte[INPUT_REPORT_LEN];
                    while (!closed)
                    {
                        // Fills one whole 64-byte input report. Any read error or end of stream
                        // ends the inner loop and is treated as a disconnect.
                        stream.ReadExactly(report);
                        // The length byte is capped at the 63 bytes that follow it, so a length
                        // byte of 0xFF still copies only 63 bytes.
                        byte[] data = new byte[Math.Min((int)report[0], INPUT_REPORT_LEN - 1)];
                        Array.Copy(report, 1, data, 0, data.Length);
                        // A throwing handler is only logged and the read loop goes on, so a faulty
                        // callback does not drop the connection.
                        try
                        {
                            pushReceiveData?.Invoke(data);
                        }
                        catch (Exception e)
                        {
                            alvitia.DKLog.Log.e(e.ToString());
                        }
                    }
                }
                catch (Exception)
                {
                }
                // Taking the lock waits for any sendDataLen in progress before the stream is
                // disposed under it.
                lock (this)
                {
                    device = null;
                    stream.Dispose();
                }
                isConnectedFunc?.Invoke(false);
            }
        }

        /// <summary>
        /// 发送数据，每个输出报告最多携带 63 字节；设备未连接时不发送
        /// </summary>
        public void sendDataLen(byte[] data)
        {
            lock (this)
            {
                if (device == null)
                {
                    return;
                }
                try
                {
                    // Each report carries up to 63 bytes, which is 65 minus the report ID and the
                    // length byte: 100 bytes go out as 63 and then 37, and empty data sends
                    // nothing.
                    for (int offset = 0; offset < data.Length; offset += OUTPUT_REPORT_LEN - 2)
                    {
                        // Byte 0 stays 0 as the report ID, and unused tail bytes stay 0 as
                        // padding.
                        byte[] report = new byte[OUTPUT_REPORT_LEN];
                        report[1] = (byte)Math.Min(data.Length - offset, OUTPUT_REPORT_LEN - 2);
                        Array.Copy(data, offset, report, 2, report[1]);
                        device.Write(report, 0, report.Length);
                    }
                }
                catch (Exception e)
                {
                    // A write error is only logged, so the caller is not told and the rest of the
                    // data is not sent.
                    alvitia.DKLog.Log.e(e.Message);
                }
            }
        }

        /// <summary>
        /// 停止后台线程并关闭设备
        /// </summary>
        public void close()
        {
            // Disposing the device makes the pending ReadExactly in watch fail, so the thread
            // leaves its inner loop and then sees closed in the outer loop.
            closed = true;
            lock (this)
            {
                device?.Dispose();
                device = null;
            }
        }
    }
}
