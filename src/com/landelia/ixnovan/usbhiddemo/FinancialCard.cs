/*
 * Builds APDU commands for bank IC cards and turns their replies into text. The Program demo
 * selects the deposit or debit application with these commands, reads the card number and extracts
 * it, then reads records 1 to 10 and formats each one. Every command property returns a new array,
 * so callers may change the result freely.
 */
using System;
using System.Text;
using alvitia.nfc.Card;
using alvitia.nfc.DKException;
using alvitia.Tool;
using alvitia.nfc.DeviceManager;

namespace com.landelia.ixnovan.usbhiddemo
{
    public class FinancialCard
    {
        /** 选择借记卡文件3F00 02  00 A4 04 00 08 A0 00 00 03 33 01 01 01*/
        public static byte[] SelectDebitCardPayFileCmdBytes
        {
            get
            {
                return new byte[] { 0x00,0xA4 , 0x04, 0x00, 0x08,0xA0,0x00 ,0x00,0x03,0x33,0x01,0x01,0x01 };
            }
        }
        /** 选择储蓄卡文件：3F00 02  00 A4 04 00 08 A0 00 00 03 33 01 01 02*/
        public static byte[] SelectDepositCardPayFileCmdBytes
        {
            get
            {
                // Identical to the debit command except for the final byte.
                return new byte[] { 0x00, 0xA4, 0x04, 0x00, 0x08, 0xA0, 0x00, 0x00, 0x03, 0x33, 0x01, 0x01, 0x02 };
            }
        }

        public static byte[] getTradingRecordCmdBytes(byte n)
        {
            // The record number n goes in the third byte; the other bytes are fixed.
            return new byte[] { 0x00, 0xB2, n, 0x5C, 0x00 };
        }

        public static byte[] CardNumberCmdBytes
        {
            get { return new byte[] { 0x00, 0xB2, 0x01, 0x0C, 0x1D }; }
        }



        public static string extractTradingRecordFromReturnBytes(byte[] returnBytes)
        {
            // A reply is accepted only if it is longer than 42 bytes and its second-to-last byte
            // is 0x90; any other reply gives the no-record text.
            if (returnBytes.Length > 42 && returnBytes[returnBytes.Length - 2] == 0x90)
            {
                String transTypeString = "交易";

                StringBuilder strBuilder = new StringBuilder();

                // eg:20 22 09 09 12 52 09 09 09 09 05 55 03 60 00 01 20 01
                String tradeMoneyStr = String.Format("{0:x2}{1:x2}{2:x2}{3:x2}{4:x2}.{5:x2} 元", returnBytes[6], returnBytes[7], returnBytes[8],
                                                    returnBytes[9], returnBytes[10], returnBytes[11]);
                // Bytes 6 to 11 become twelve hex digits with a point before the last two, and
                // leading zeros are stripped. For example, 00 00 00 01 23 45 gives "123.45 元",
                // while an all-zero amount gives ".00 元".
                tradeMoneyStr = System.Text.RegularExpressions.Regex.Replace(tradeMoneyStr, "^(0+)", "");
                // Bytes 0 to 5 print as two-digit hex after a literal "20", so each byte appears
                // as its two BCD digits. Every record begins with a line break.
                strBuilder.Append("\r\n" + String.Format("20{0:x2}.{1:x2}.{2:x2} {3:x2}:{4:x2}:{5:x2} {6} {7}", returnBytes[0], returnBytes[1],
                                                        returnBytes[2], returnBytes[3], returnBytes[4], returnBytes[5], transTypeString, tradeMoneyStr));

                return strBuilder.ToString();
            }
            else
            {
                return "\r\n无此记录";
            }

        }


        public static String extractCardNumberFromReturnBytes(byte[] returnBytes)
        {
            StringBuilder builder = new StringBuilder();
            foreach (byte b in returnBytes)
            {
                builder.Append(String.Format("{0:X2}",b));
            }

            // Eight hex characters or fewer (four bytes) cannot hold a number and give null.
            if (builder.Length <= 8)
            {
                return null;
            }
            int numberStart = 8;
            // The number starts after the first eight hex characters and ends at the first D at or
            // after that point. For example, "00000000123456789FD1" gives "123456789F", then
            // "123456789" once F is removed; a D found at position 8 or no D gives null.
            int numberEnd = builder.ToString().IndexOf("D", numberStart);
            if (numberStart < numberEnd)
            {
                String cardNum = builder.ToString().Substring(numberStart, numberEnd - numberStart);
                return cardNum.Replace("F", "");

            }
            else
            {
                return null;
            }
        }

    }
}
