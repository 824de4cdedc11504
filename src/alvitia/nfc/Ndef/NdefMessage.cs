/*
 * Serializes one MIME-type NDEF record, either as the bare record or inside the TLV block a Type 2
 * tag stores. toTlvBytes calls toByteArray and wraps its result, so both outputs share the choice
 * between the short and long record form.
 */
using System.Collections.Generic;
using System.Text;

namespace alvitia.nfc.Ndef
{
    /// <summary>
    /// 由一条 MIME 类型记录（TNF 0x02）组成的 NDEF 消息
    /// </summary>
    public class NdefMessage
    {
        private readonly byte[] type;
        private readonly byte[] payload;

        public NdefMessage(string mimeType, byte[] payload)
        {
            // Encoding.ASCII turns any non-ASCII character of the MIME type into '?'.
            this.type = Encoding.ASCII.GetBytes(mimeType);
            this.payload = payload;
        }

        /// <summary>
        /// 记录头 MB|ME(|SR)|TNF，类型长度，负载长度（SR 时 1 字节，否则 4 字节），类型，负载
        /// </summary>
        public byte[] toByteArray()
        {
            // A payload under 256 bytes fits the 1-byte length field of a short record; from 256
            // bytes on, the record uses a 4-byte length.
            bool shortRecord = payload.Length < 256;
            // 0xC0 sets MB and ME because the message holds one record, so a short record's header
            // is 0xD2 and a long one's is 0xC2.
            List<byte> bytes = new List<byte> { (byte)(0xC0 | (shortRecord ? 0x10 : 0x00) | 0x02), (byte)type.Length };
            if (shortRecord)
            {
                bytes.Add((byte)payload.Length);
            }
            else
            {
                bytes.AddRange(new byte[] { (byte)(payload.Length >> 24), (byte)(payload.Length >> 16), (byte)(payload.Length >> 8), (byte)payload.Length });
            }
            bytes.AddRange(type);
            bytes.AddRange(payload);
            return bytes.ToArray();
        }

        /// <summary>
        /// Type 2 标签存放的 NDEF TLV：0x03，长度（小于 0xFF 时 1 字节，否则 0xFF 加 2 字节），消息，终止 TLV 0xFE
        /// </summary>
        public byte[] toTlvBytes()
        {
            byte[] message = toByteArray();
            List<byte> bytes = new List<byte> { 0x03 };
            // 0xFF marks the 3-byte length form, so a 254-byte message gets the single byte 0xFE
            // and a 300-byte message gets FF 01 2C.
            if (message.Length < 0xFF)
            {
                bytes.Add((byte)message.Length);
            }
            else
            {
                bytes.AddRange(new byte[] { 0xFF, (byte)(message.Length >> 8), (byte)message.Length });
            }
            bytes.AddRange(message);
            // The 0xFE terminator TLV closes the tag's data area after the message.
            bytes.Add(0xFE);
            return bytes.ToArray();
        }
    }
}
