/*
 * Static byte helpers for the NFC code. They concatenate arrays, convert between Int16 and two
 * little-endian bytes, build random alphanumeric strings, and compute an XOR check byte and a
 * 16-bit CRC.
 */
using System;
using System.Linq;
using System.Text;

namespace alvitia.Tool
{
    /// <summary>
    /// byte操作类：如byte数据转换等
    /// </summary>
    public class UtilTool
    {
        /// <summary>
        /// 合并byte数组
        /// </summary>
        public static byte[] mergeByte(byte[] source, byte[] s, int begin, int end)
        {
            // The result is a copy of source followed by s[begin..end), e.g. a 2-byte source with
            // begin 1 and end 3 gives 4 bytes.
            byte[] temp = new byte[source.Length + end - begin];
            Array.Copy(source, 0, temp, 0, source.Length);
            Array.Copy(s, begin, temp, source.Length, end - begin);
            return temp;
        }

        /// <summary>
        /// Convert short to byte[2]
        /// </summary>
        /// <param name="number"></param>
        /// <returns></returns>
        public static byte[] shortToByte(Int16 number)
        {
            int temp = number;
            byte[] b = new byte[2];
            // Low byte first: 0x1234 gives {0x34, 0x12}. -1 gives {0xFF, 0xFF}, because the
            // sign-extended int is masked per byte.
            b[0] = (byte)(temp & 0xff);
            temp = temp >> 8;
            b[1] = (byte)(temp & 0xff);
            return b;
        }

        public static Int16 byteToShort(byte[] b)
        {
            Int16 s = 0;
            Int16 s0 = (Int16)(b[0] & 0xff);// 最低位
            Int16 s1 = (Int16)(b[1] & 0xff);
            s1 <<= 8;
            // The reverse of shortToByte: {0x34, 0x12} gives 0x1234, and {0xFF, 0xFF} casts back
            // to -1.
            s = (Int16)(s0 | s1);
            return s;
        }

        public static String getRandomStr(int len)
        {
            String str = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            // A new Random is created on every call; a len of zero or less returns an empty
            // string.
            Random random = new Random();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < len; i++)
            {
                int number = random.Next(str.Length);
                sb.Append(str[number]);
            }
            return sb.ToString();
        }

        //some command need i bcc_check,so put interface in public class
        public static byte bcc_check(byte[] bytes)
        {
            byte res = 0;
            foreach (byte b in bytes)
            {
                // XOR of all bytes, e.g. {0x01, 0x02, 0x03} gives 0x00; an empty array gives 0.
                res ^= b;
            }
            return res;
        }

        /// <summary>
        ///  CRC16 (poly 0x1021) validation method, mainly to ensure that the received data
        /// </summary>
        /// <param name="data">byte[] the data to validate</param>
        /// <param name="crc">int initial crc value</param>
        /// <returns>int </returns>
        public static int crc16(byte[] data, int crc)
        {
            int poly = 0x1021;
            int index = 0;
            int i;
            int datalen = data.Length;
            while (datalen-- > 0)
            {
                // Bits are processed most significant first, starting from the caller's initial
                // value; empty data returns crc unchanged.
                crc ^= (data[index++] & 0x0FF) << 8;
                for (i = 0; i < 8; i++)
                {
                    if ((crc & 0x8000) > 0)
                    {
                        crc = (crc << 1) ^ poly;
                    }
                    else
                    {
                        crc <<= 1;
                    }
                    // Masking after each shift keeps crc within 16 bits. For example, data {0x01}
                    // with initial value 0 ends at 0x1021.
                    crc &= 0xffff;
                }
            }
            return crc;
        }



    }
}
