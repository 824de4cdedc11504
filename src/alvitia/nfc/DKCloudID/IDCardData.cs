/*
 * Decodes the name from the ID text as the first 30 bytes read as UTF-16LE, which is 15
 * characters, with the padding spaces trimmed.
 */
using System.Text;

namespace alvitia.nfc.DKCloudID
{
    /// <summary>
    /// 身份证文字信息：256 字节，UTF-16LE 定长字段，以空格补齐
    /// </summary>
    public class IDCardData
    {
        public const int TEXT_LENGTH = 256;
        private const int NAME_LENGTH = 30;

        /// <summary>
        /// 姓名，文字信息不足 256 字节时为 null
        /// </summary>
        public string Name { get; }

        public IDCardData(byte[] text)
        {
            if (text != null && text.Length >= TEXT_LENGTH)
            {
                Name = Encoding.Unicode.GetString(text, 0, NAME_LENGTH).Trim();
            }
        }
    }
}
