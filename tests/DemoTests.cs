/*
 * Runs the demo program as a child process against a fresh StandInReader in each test and checks
 * what it prints for one kind of card or event. Demo.Expect waits for each text in the output, and
 * Close sends "close" on standard input and requires exit code 0. No state is shared between
 * tests, and the using blocks dispose the demo and reader even when an assertion fails.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace NfcSdk.Tests
{
    /// <summary>The demo program run as a process against the stand-in reader, one test a job.</summary>
    public class DemoTests
    {
        [Fact]
        public void DemoConnectsStartsAutoSearchAndEndsOnClose()
        {
            using StandInReader reader = new StandInReader(null);
            using Demo demo = new Demo(reader);
            demo.Expect("设备已连接", "设备版本：01");
            // The reader logs one line per request it receives. Auto search counts as started once
            // a 0x63 request appears.
            Wait.Until(() => reader.Log.Contains("request 0x63"), "auto search to start");
            demo.Close();
        }

        [Fact]
        public void SztCardShowsBalanceAndTrades()
        {
            using StandInReader reader = new StandInReader(StandInReader.Sample("szt"));
            using Demo demo = new Demo(reader);
            // The balance and trade lines come from the szt sample file; Expect does not check
            // their order.
            demo.Expect("深圳通余额：25.80", "2026.12.13 08:30:00 扣款 2.00 元", "2026.12.12 18:30:00 充值 50.00 元");
            demo.Close();
        }

        [Fact]
        public void BankCardShowsNumberAndTradingRecords()
        {
            using StandInReader reader = new StandInReader(StandInReader.Sample("bank"));
            using Demo demo = new Demo(reader);
            demo.Expect("检测到金融IC卡", "借记卡卡号：6222021234567890", "2026.12.13 09:15:00 交易 12.34 元", "2026.12.01 12:00:00 交易 500.00 元", "无此记录");
            // Replacing the card number in the sample's text swaps the card under the same running
            // demo, which must read it again and print the new number.
            reader.PlaceCard(StandInReader.Sample("bank").Replace("6222021234567890D2812", "6222029876543210D3012"));
            demo.Expect("借记卡卡号：6222029876543210");
            demo.Close();
        }

        [Fact]
        public void UnknownCpuCardClosesTheRfField()
        {
            using StandInReader reader = new StandInReader("{\"type\":1,\"uid\":\"0A0B0C0D\",\"ats\":\"0578\",\"apps\":[]}");
            using Demo demo = new Demo(reader);
            demo.Expect("未知CPU卡！");
            // Waits for exactly two 0x6E requests, then checks that no 0x72 request appeared in
            // the log by then.
            Wait.Until(() => Regex.Matches(reader.Log, "request 0x6E").Count == 2, "the RF field to be closed");
            Assert.DoesNotContain("request 0x72", reader.Log);
            demo.Close();
        }

        [Fact]
        public void Iso15693CardBlocksReadBackAsWritten()
        {
            using StandInReader reader = new StandInReader(StandInReader.Sample("iso15693"));
            using Demo demo = new Demo(reader);
            demo.Expect("寻到15693卡->UID:e0040150a1b2c3d4", "块4数据：01020304", "块5、6数据：0102030405060708");
            // The output is checked for the write-failure message only after the read-back lines
            // have printed.
            Assert.DoesNotContain("写数据失败", demo.Output);
            demo.Close();
        }

        [Fact]
        public void DesfireCardAnswersRandomNumber()
        {
            using StandInReader reader = new StandInReader(StandInReader.Sample("desfire"));
            using Demo demo = new Demo(reader);
            demo.Expect("寻到DESFire卡->UID:04112233445566", "返回：");
            // Sixteen hex digits are the 8 random bytes, followed by status 9000.
            Wait.Until(() => Regex.IsMatch(demo.Output, "返回：[0-9a-f]{16}9000"), "8 random bytes and 9000");
            demo.Close();
        }

        [Fact]
        public void FelicaNtagMifareAndTopazUidsArePrinted()
        {
            using StandInReader reader = new StandInReader(StandInReader.Sample("felica"));
            using Demo demo = new Demo(reader);
            demo.Expect("寻到feliCa ->UID:0114b3c4d5e6f708");
            // One demo process sees each card in turn as PlaceCard replaces the card file; UIDs
            // print in lowercase.
            reader.PlaceCard(StandInReader.Sample("ntag"));
            demo.Expect("寻到Ultralight卡 ->UID:04a1b2c3d4e5f6");
            reader.PlaceCard(StandInReader.Sample("mifare"));
            demo.Expect("寻到Mifare卡->UID:8e2f5a61");
            reader.PlaceCard(StandInReader.Sample("topaz"));
            demo.Expect("寻到T1T卡->UID:c1d2e3f4");
            demo.Close();
        }

        [Fact]
        public void IdCardIsReadThroughTheCloudService()
        {
            using StandInCloud cloud = new StandInCloud();
            using StandInReader reader = new StandInReader(StandInReader.Sample("idcard"));
            using Demo demo = new Demo(reader, cloud.Address);
            demo.Expect("开始解析...", "%100", "解析成功");
            demo.Close();
        }
    }
}
