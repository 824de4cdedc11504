/*
 * A CpuCard subtype used only as a home for transit-card APDU commands and static reply parsers.
 * The Program demo sends SelectMainFileCmdByte, then BalanceCmdByte, which getBalance parses, then
 * getTradeCmdByte for records 1 to 10, which getTrade parses. Both parsers return null for a reply
 * of the wrong length or status.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Text;
using alvitia.nfc.Card;
using alvitia.nfc.DKException;
using alvitia.Tool;
using alvitia.nfc.DeviceManager;


namespace com.landelia.ixnovan.usbhiddemo
{
    public class SZTCard:CpuCard
    {
        /// <summary>
        /// Only passes its arguments to the CpuCard constructor.
        /// </summary>
        public SZTCard(alvitia.nfc.DeviceManager.DeviceManager deviceManager, byte[] uid, byte[] atr) : base(deviceManager, uid, atr)
        {
        }
        /** 交通卡选择主文件命令 */
        public static byte[] SelectMainFileCmdByte
        {
            get
            {
                // Each get returns a new array, so the command can be changed by the caller
                // without affecting later calls.
                return new byte[] { 0x00,0xa4, 0x04, 0x00, 0x07,0x50, 0x41, 0x59, 0x2e, 0x53, 0x5a, 0x54, 0x00 };
            }
        }

        /** 交通卡余额命令  805c000204*/
        public static byte[] BalanceCmdByte
        {
            get
            {
                return new byte[] {0x80, 0x5c, 0x00, 0x02, 0x04 };
            }
        }

        /** 交通卡交易记录命令 */
        public static byte[] getTradeCmdByte(byte n)
        {
            // The record number n goes in the third byte, as in FinancialCard's record command.
            return new byte[] { 0x00 , 0xb2, n, 0xc4, 0x00};
        }

        /// <summary>
        /// 解析交通卡余额
        /// </summary>
        public static string getBalance(byte[] apduData)
        {
            // A balance reply must be exactly 6 bytes, ending in 90 00.
            if (apduData != null && apduData.Length == 6 && apduData[4] == 0x90 && apduData[5] == 0x00)
            {
                // Bytes 1 to 3 form a big-endian count of cents; byte 0 is ignored. For example,
                // 00 00 30 39 is 12345, which prints as "123.45".
                long b = ((apduData[1] & 0xff) << 16) | ((apduData[2] & 0xff) << 8) | (apduData[3] & 0xff);
                return (b / 100).ToString() + "." + (b % 100).ToString("D2");
            }
            return null;
        }

        /// <summary>
        /// 解析交通卡交易记录
        /// </summary>
        public static string getTrade(byte[] bytes)
        {
            // Only a 25-byte reply ending in 90 00 is parsed.
            if (bytes != null && bytes.Length == 25 && bytes[24] == 0x00 && bytes[23] == 0x90)
            {
                StringBuilder sBuilder = new StringBuilder();
                //交易金额5、6、7、8字节
                long transactionMoney = ((long)(bytes[5] & 0xff) << 24) | ((long)(bytes[6] & 0xff) << 16)
                        | ((long)(bytes[7] & 0xff) << 8) | (long)(bytes[8] & 0xff);
                String transTypeString = "";

                //交易类型9
                if (bytes[9] == 0x06 || bytes[9] == 0x09)
                {
                    transTypeString = "扣款";
                }
                else
                {
                    transTypeString = "充值";
                }
                //交易日期16 17 18 19
                //交易时间20 21 22

                sBuilder.Append(String.Format("{0:x2}{1:x2}.{2:x2}.{3:x2} {4:x2}:{5:x2}:{6:x2} {7} {8:D}.{9:D2} 元",
                            bytes[16], bytes[17], bytes[18], bytes[19], bytes[20], bytes[21], bytes[22],
                            transTypeString, transactionMoney / 100, transactionMoney % 100));

                return sBuilder.ToString();

            }
            return null;
        }

        /// <summary>
        /// Callback contract carrying a success flag and a numeric balance.
        /// </summary>
        public interface onReceiveBalanceListener
        {
            void onReceiveBalance(bool isSuc, long balance);
        }

        /// <summary>
        /// Callback contract carrying a success flag and a formatted trade string.
        /// </summary>
        public interface onReceiveTradeListener
        {
            void onReceiveTrade(bool isSuc, String tradeString);
        }
    }
}
