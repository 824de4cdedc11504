/*
 * Keeps one static TCP session to the ID-card cloud service and exchanges length-prefixed messages
 * over it. Open first closes any earlier session, reads host:port from IDCLOUD_SERVER, connects
 * and sets a read timeout. Send and Receive then share that static stream with no lock, so Open
 * must succeed before they are called. Receive reads a 3-byte header and then exactly the payload
 * length it names. Close drops the client and stream and returns Status to Closed.
 */
using System;
using System.Net.Sockets;
using alvitia.nfc.DKException;

namespace alvitia.nfc.DKCloudID
{
    /// <summary>
    /// 身份证云解析服务的客户端，同一时间只有一个 TCP 会话；服务地址取自环境变量 IDCLOUD_SERVER（host:port）
    /// 消息格式：[type][lenH][lenL][payload]
    /// 客户端 → 服务：0x01 初始化数据，0x02 SAM-V 应答；服务 → 客户端：0x02 发给 SAM-V 的 APDU，0x03 256 字节身份证文字信息，0x04 错误信息（UTF-8）
    /// </summary>
    public class DKCloudID
    {
        public const byte MSG_INIT_DATA = 0x01;
        public const byte MSG_APDU = 0x02;
        public const byte MSG_ID_TEXT = 0x03;
        public const byte MSG_ERROR = 0x04;

        /// <summary>
        /// Set by Open and cleared by Close; every caller shares the same pair, so a second Open
        /// ends the first session.
        /// </summary>
        private static TcpClient client;
        private static NetworkStream stream;

        public static ConnectStatus Status { get; private set; } = ConnectStatus.Closed;

        /// <summary>
        /// 打开会话，之后每条消息最多等待 timeoutSeconds 秒
        /// </summary>
        public static void Open(int timeoutSeconds)
        {
            Close();
            string server = Environment.GetEnvironmentVariable("IDCLOUD_SERVER");
            // LastIndexOf takes the port after the last colon, so "host:9000" gives host "host"
            // and port 9000; colon <= 0 rejects a value with no colon or with an empty host.
            int colon = server == null ? -1 : server.LastIndexOf(':');
            int port;
            if (colon <= 0 || !int.TryParse(server.Substring(colon + 1), out port))
            {
                throw new DKCloudIDException("未设置身份证云解析服务地址 IDCLOUD_SERVER（host:port）");
            }
            Status = ConnectStatus.Connecting;
            try
            {
                client = new TcpClient();
                client.Connect(server.Substring(0, colon), port);
                // ReceiveTimeout is in milliseconds and applies to each socket read, not to the
                // whole exchange; 0 seconds means no limit.
                client.ReceiveTimeout = timeoutSeconds * 1000;
                stream = client.GetStream();
                Status = ConnectStatus.Open;
            }
            catch (Exception e)
            {
                Close();
                // The Close call above sets Status to Closed because a client exists, so Canceled
                // has to be set after it to mark the failed attempt.
                Status = ConnectStatus.Canceled;
                throw new DKCloudIDException("无法连接身份证云解析服务 " + server + "：" + e.Message);
            }
        }

        public static void Send(byte type, byte[] payload)
        {
            // The payload length goes in two bytes, high byte first: a 300-byte payload gives 0x01
            // 0x2C.
            byte[] message = new byte[3 + payload.Length];
            message[0] = type;
            message[1] = (byte)(payload.Length >> 8);
            message[2] = (byte)payload.Length;
            Array.Copy(payload, 0, message, 3, payload.Length);
            try
            {
                stream.Write(message, 0, message.Length);
            }
            catch (Exception e)
            {
                throw new DKCloudIDException("身份证云解析服务连接中断：" + e.Message);
            }
        }

        public static byte[] Receive(out byte type)
        {
            byte[] head = readFully(3);
            type = head[0];
            // The header's length is high byte first: a header of 03 01 00 makes this read 256
            // bytes of ID text.
            return readFully((head[1] << 8) | head[2]);
        }

        private static byte[] readFully(int length)
        {
            byte[] bytes = new byte[length];
            try
            {
                // ReadExactly loops until the buffer is full. EndOfStreamException derives from
                // IOException, so its catch must come first; any other IOException, including a
                // receive timeout, gets the timeout message.
                stream.ReadExactly(bytes);
            }
            catch (System.IO.EndOfStreamException)
            {
                throw new DKCloudIDException("身份证云解析服务关闭了连接");
            }
            catch (System.IO.IOException)
            {
                throw new DKCloudIDException("身份证云解析服务响应超时");
            }
            return bytes;
        }

        /// <summary>
        /// 关闭会话，没有会话时什么也不做
        /// </summary>
        public static void Close()
        {
            // With no client this leaves Status unchanged, so a Canceled status from a failed Open
            // stays visible until the next Open.
            if (client != null)
            {
                Status = ConnectStatus.Closing;
                client.Close();
                client = null;
                stream = null;
                Status = ConnectStatus.Closed;
            }
        }
    }
}
