// Stand-in for the ID-card cloud service, a server we don't have. It listens on 127.0.0.1 at the
// port given as its argument and, for each session, reads the init data, then reads the 256-byte
// ID text from the SAM-V with READ BINARY APDUs (00 B0 offH offL 80) relayed by the SDK, and answers
// with the text (0x03) or an error message (0x04). Messages: [type][lenH][lenL][payload].
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace IdCloudServer
{
    public static class Program
    {
        private const int TEXT_LENGTH = 256;
        private const int CHUNK = 0x80;

        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.Error.WriteLine("IdCloudServer: listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    byte type;
                    byte[] initData = Receive(stream, out type);
                    if (type != 0x01 || initData.Length == 0)
                    {
                        Send(stream, 0x04, Encoding.UTF8.GetBytes("缺少身份证初始化数据"));
                        return;
                    }
                    byte[] text = new byte[TEXT_LENGTH];
                    for (int offset = 0; offset < TEXT_LENGTH; offset += CHUNK)
                    {
                        Send(stream, 0x02, new byte[] { 0x00, 0xB0, (byte)(offset >> 8), (byte)offset, CHUNK });
                        byte[] answer = Receive(stream, out type);
                        int n = answer.Length - 2;
                        if (type != 0x02 || n < 0 || answer[n] != 0x90 || answer[n + 1] != 0x00 || n != CHUNK)
                        {
                            string sw = n < 0 ? "" : string.Format("{0:X2}{1:X2}", answer[n], answer[n + 1]);
                            Send(stream, 0x04, Encoding.UTF8.GetBytes("读取身份证信息失败：SW " + sw));
                            return;
                        }
                        Array.Copy(answer, 0, text, offset, CHUNK);
                    }
                    Send(stream, 0x03, text);
                }
                catch (IOException e)
                {
                    Console.Error.WriteLine("IdCloudServer: " + e.Message);
                }
            }
        }

        private static void Send(NetworkStream stream, byte type, byte[] payload)
        {
            byte[] message = new byte[3 + payload.Length];
            message[0] = type;
            message[1] = (byte)(payload.Length >> 8);
            message[2] = (byte)payload.Length;
            payload.CopyTo(message, 3);
            stream.Write(message, 0, message.Length);
        }

        private static byte[] Receive(NetworkStream stream, out byte type)
        {
            byte[] head = new byte[3];
            stream.ReadExactly(head, 0, 3);
            type = head[0];
            byte[] payload = new byte[(head[1] << 8) | head[2]];
            stream.ReadExactly(payload, 0, payload.Length);
            return payload;
        }
    }
}
