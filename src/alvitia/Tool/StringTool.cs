/*
 * Converts between byte arrays and hex strings. byteHexToSting produces lowercase text,
 * getStringByBytes produces uppercase, and hexStringToBytes parses either case through charToByte.
 * urlStringToBytes turns a percent-encoded string into hex text and then into bytes through
 * hexStringToBytes.
 */
using System;
using System.Linq;
using System.Text;

namespace alvitia.Tool
{
    public class StringTool
    {
        /// <summary>
        /// Convert a byte array to a hexadecimal string "01020304" 
        /// </summary>
        /// <param name="data"></param>
        /// <returns>hexadecimal string</returns>
        public static string byteHexToSting(byte[] data)
        {
            // Null input gives null; an empty array gives an empty string.
            if (data == null)
            {
                return null;
            }
            StringBuilder sb = new StringBuilder();
            foreach (int i in data)
            {
                // Each byte becomes exactly two lowercase digits, e.g. {0x0A, 0xFF} gives "0aff".
                sb.Append(String.Format("{0:x2}", (i & 0xff)));
            }
            return sb.ToString();

        }

        /**<To obtain hex characters from byte array，"01020304"string>*/
        public static string getStringByBytes(byte[] bytes)
        {
            if (bytes == null)
            {
                return null;
            }
            string ret = null;
            string tmp = null;
            // An empty array leaves ret null, so both null and empty input give null.
            if (bytes != null && bytes.Length > 0)
            {
                StringBuilder sb = new StringBuilder(bytes.Length);
                foreach (byte t in bytes)
                {
                    tmp = (t & 0xff).ToString("x");
                    if (tmp.Length == 1)
                    {
                        tmp = "0" + tmp;
                    }
                    // Output is uppercase, e.g. {0x0A, 0xFF} gives "0AFF".
                    sb.Append(tmp.ToUpper());
                }
                ret = sb.ToString();
            }
            return ret;
        }


        /// <summary>
        /// Convert hex string to byte[]
        /// </summary>
        /// <param name="hexString"> :16 System string</param>
        /// <returns>byte[]</returns>
        public static byte[] hexStringToBytes(string hexString)
        {
            // Null or empty input gives null rather than an empty array.
            if (hexString == null || hexString.Equals(""))
            {
                return null;
            }
            hexString = hexString.ToUpper();
            // Integer division, so an odd trailing character is ignored, e.g. "ABC" yields only
            // {0xAB}.
            int length = hexString.Length / 2;
            char[] hexChars = hexString.ToCharArray();
            byte[] d = new byte[length];
            for (int i = 0; i < length; i++)
            {
                int pos = i * 2;
                // The high nibble comes from the first character of each pair, e.g. "0aFf" becomes
                // {0x0A, 0xFF}.
                d[i] = (byte)(charToByte(hexChars[pos]) << 4 | charToByte(hexChars[pos + 1]));
            }
            return d;
        }

        public static byte[] urlStringToBytes(String urlString)
        {
            StringBuilder stb = new StringBuilder();
            for (int i = 0; i < urlString.Length; i++)
            {

                // A percent sign copies the next two characters straight into the hex text. Any
                // other character adds its low byte as two hex digits, e.g. "a%20" gives "6120"
                // and then {0x61, 0x20}.
                if (urlString[i] == 37)//"%"
                {
                    if (i + 2 < urlString.Length)
                    {
                        stb.Append(urlString.Substring(i + 1, (i + 3) - (i + 1)));
                    }
                    // The index advances past the two escaped characters even when fewer than two
                    // follow, so a trailing escape is dropped.
                    i = i + 2;
                }
                else
                {
                    stb.Append(String.Format("{0:x2}", (urlString[i] & 0xff)));
                }

            }

            return hexStringToBytes(stb.ToString());

        }
        /** Convert char to byte*/
        private static byte charToByte(char c)
        {
            // The position in the table is the nibble value; hexStringToBytes uppercases first, so
            // only the first sixteen positions are used there.
            return (byte)"0123456789ABCDEFabcdef".IndexOf(c);
        }
    }
}
