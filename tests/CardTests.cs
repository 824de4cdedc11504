/*
 * Drives each card class the SDK creates through UsbNfcDevice against one shared Reader fixture. A
 * test writes a card description as JSON, Reader.Place waits until the SDK has found a card object
 * of the wanted type, and the test then calls that card's synchronous methods and its
 * listener-based ones. Listener answers go through Hear, which appends a formatted string and
 * releases the semaphore; Heard blocks for a given number of releases and then returns the whole
 * list. xUnit makes a new CardTests for each test, so the list collects everything heard within
 * one test. The reader and its current card carry over between tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using alvitia.nfc.Card;
using alvitia.nfc.DeviceManager;
using alvitia.nfc.DKException;
using alvitia.Tool;
using Xunit;

namespace NfcSdk.Tests
{
    /// <summary>Each card class through UsbNfcDevice and the stand-in reader holding a card the test writes.</summary>
    public class CardTests : IClassFixture<Reader>
    {
        /// <summary>
        /// Shared by every test in the class through IClassFixture. A card stays on the reader
        /// until the next Place or until a test deletes the card file.
        /// </summary>
        private readonly Reader reader;
        private readonly List<string> heard = new List<string>();
        /// <summary>
        /// Counts answers not yet waited for. It starts at zero and allows at most 10 pending
        /// releases; one more Release throws SemaphoreFullException.
        /// </summary>
        private readonly Semaphore answered = new Semaphore(0, 10);

        public CardTests(Reader reader)
        {
            this.reader = reader;
        }

        private void Hear(string what)
        {
            // Locked because listener calls may come from a thread other than the test's while the
            // test reads the list.
            lock (heard) { heard.Add(what); }
            answered.Release();
        }

        private List<string> Heard(int count)
        {
            // Waits up to one second for each of count answers and fails the test with "no answer"
            // when one is late.
            for (int i = 0; i < count; i++)
            {
                Assert.True(answered.WaitOne(1000), "no answer");
            }
            // Returns the accumulated list itself, not only the new entries. Assertions therefore
            // compare against everything heard so far in the test, or take its last entry.
            return heard;
        }

        private static byte[] Hex(string hex)
        {
            // SDK hex strings come back lowercase (see "5a08119000"), so string results are
            // compared with lowercase literals while byte results use Hex.
            return StringTool.hexStringToBytes(hex);
        }

        [Fact]
        public void CpuCardExchangesApdus()
        {
            // The card holds one application. Its records map is keyed by short file identifier,
            // and each key lists records from number 1.
            CpuCard card = reader.Place<CpuCard>("{\"type\":1,\"uid\":\"11223344\",\"ats\":\"0578\",\"apps\":[{\"aid\":\"A0000000031010\",\"fci\":\"6F0A\",\"records\":{\"2\":[\"5A0811\"]}}]}");
            Assert.Equal("11223344", card.uidToString());
            // Selecting the application's AID answers its FCI bytes followed by status 9000.
            Assert.Equal(Hex("6F0A9000"), card.transceive(Hex("00A4040007A0000000031010")));
            // READ RECORD with P1 01 and P2 14 asks for record 1 of short file 2 (P2 = 2 << 3 |
            // 4), which is the first entry under "2". The string overload takes hex and a timeout
            // in milliseconds and returns lowercase hex.
            Assert.Equal("5a08119000", card.transceive("00B2011400", 200));
            // Record 2 of short file 2 has no entry, so the card answers 6a83.
            Assert.Equal("6a83", card.transceive("00B2021400", 200));
            // The listener reports True for a completed exchange even though the card's status,
            // 6a82 for an unknown AID, is an error.
            card.apduExchange(Hex("00A4040002FFFF"), new ApduListener(this));
            Assert.Equal(new[] { "True 6a82" }, Heard(1));
        }

        /// <summary>
        /// One listener serves the exchange callbacks of CpuCard, DESFire and Iso14443bCard. All
        /// three forward to the same "flag hex" string, so tests compare them alike.
        /// </summary>
        private class ApduListener : CpuCard.onReceiveApduExchangeListener, DESFire.onReceiveCmdListener, Iso14443bCard.onReceiveBpduExchangeListener
        {
            private readonly CardTests test;
            public ApduListener(CardTests test) { this.test = test; }
            public void onReceiveApduExchange(bool isCmdRunSuc, byte[] bytApduRtnData) { test.Hear(isCmdRunSuc + " " + StringTool.byteHexToSting(bytApduRtnData)); }
            public void onReceiveCmdExchange(bool isCmdRunSuc, byte[] bytCmdRtnData) { onReceiveApduExchange(isCmdRunSuc, bytCmdRtnData); }
            public void onReceiveBpduExchange(bool isCmdRunSuc, byte[] bytBpduRtnData) { onReceiveApduExchange(isCmdRunSuc, bytBpduRtnData); }
        }

        [Fact]
        public void DesfireAndIso14443bCardsExchange()
        {
            DESFire desfire = reader.Place<DESFire>("{\"type\":7,\"uid\":\"04112233445566\",\"ats\":\"0675\",\"apps\":[]}");
            // GET CHALLENGE for 8 bytes returns random bytes. Only the length (8 plus two status
            // bytes) and the final 90 00 are checked.
            byte[] challenge = desfire.transceive(Hex("0084000008"));
            Assert.Equal(10, challenge.Length);
            Assert.Equal(new byte[] { 0x90, 0x00 }, challenge.Skip(8));
            // With no applications on the card, this command answers 6d00.
            desfire.cmd(Hex("00B0000010"), new ApduListener(this));
            Assert.Equal(new[] { "True 6d00" }, Heard(1));

            // Environment variables are process-wide, so a server address left by another test is
            // cleared before the ID card is placed.
            Environment.SetEnvironmentVariable("IDCLOUD_SERVER", null);
            Iso14443bCard idCard = reader.Place<Iso14443bCard>("{\"type\":2,\"ats\":\"50000000\",\"serial\":\"0102030405060708\",\"name\":\"李四\"}");
            // The atr property holds the bytes given as "ats" in the card JSON.
            Assert.Equal(Hex("50000000"), idCard.atr);
            Assert.Equal(Hex("01020304050607089000"), idCard.transceive(Hex("0036000008")));
            idCard.bpduExchange(Hex("0084000008"), new ApduListener(this));
            // Both entries appear although only one new answer is awaited, because the DESFire
            // answer from earlier in this test is still in the list.
            Assert.Equal(new[] { "True 6d00", "True 6d00" }, Heard(1));
        }

        /// <summary>
        /// Blocks 4 to 6 lie in sector 1, and block 11 is the trailer of sector 2 (blocks 8 to 11),
        /// with key A A0..A5 in its first six bytes and key B B0..B5 in its last six. Block 4 has
        /// the value-block layout: value FF000000 (255, little-endian), its inverse, the value
        /// again, then address 04 and its inverse twice.
        /// </summary>
        private const string MifareCard = "{\"type\":4,\"uid\":\"8E2F5A61\",\"ats\":\"08\",\"blocks\":{"
            + "\"4\":\"FF00000000FFFFFFFF00000004FB04FB\",\"6\":\"00112233445566778899AABBCCDDEEFF\","
            + "\"11\":\"A0A1A2A3A4A5FF078069B0B1B2B3B4B5\"}}";

        [Fact]
        public void MifareReadsWritesAndMovesValues()
        {
            Mifare card = reader.Place<Mifare>(MifareCard);
            byte[] keyA = Hex("FFFFFFFFFFFF");
            // A0..A5 is sector 2's key, so authenticating block 4 in sector 1 with it fails, while
            // FF..FF succeeds.
            Assert.False(card.authenticate(4, Mifare.MIFARE_KEY_TYPE_A, Hex("A0A1A2A3A4A5")));
            Assert.True(card.authenticate(4, Mifare.MIFARE_KEY_TYPE_A, keyA));
            Assert.Equal(Hex("00112233445566778899AABBCCDDEEFF"), card.read(6));
            Assert.True(card.write(6, Hex("0102030405060708090A0B0C0D0E0F10")));
            Assert.Equal(Hex("0102030405060708090A0B0C0D0E0F10"), card.read(6));

            // Writes value 16 (10 00 00 00, little-endian) into block 5 as a value block.
            Assert.True(card.writeValue(5, new byte[] { 0x10, 0, 0, 0 }, 5));
            Assert.Equal(new byte[] { 0x10, 0, 0, 0 }, card.readValue(5));
            // Block 4 holds 255; adding 1 gives 256, which is 00 01 00 00. The result is
            // transferred to block 5, and block 4 stays at 255.
            Assert.True(card.incrementTransfer(4, 5, new byte[] { 1, 0, 0, 0 }));
            Assert.Equal(new byte[] { 0, 1, 0, 0 }, card.readValue(5));
            // 256 minus 256 leaves 0 in block 5.
            Assert.True(card.decrementTransfer(5, 5, new byte[] { 0, 1, 0, 0 }));
            Assert.Equal(new byte[] { 0, 0, 0, 0 }, card.readValue(5));
            // Restore copies block 4's unchanged 255 into block 5.
            Assert.True(card.restoreTransfer(4, 5));
            Assert.Equal(new byte[] { 0xFF, 0, 0, 0 }, card.readValue(5));

            // Asynchronous increment followed by a separate transfer: 255 + 2 = 257, stored as 01
            // 01 00 00, reaches block 5 only after the transfer.
            card.increment(4, new byte[] { 2, 0, 0, 0 }, new ValueListener(this));
            Assert.Equal(new[] { "increment True" }, Heard(1));
            card.transfer(5, new ValueListener(this));
            // Heard returns both listener entries, the increment's and the transfer's, since the
            // list accumulates.
            Assert.Equal(new[] { "increment True", "transfer True" }, Heard(1));
            Assert.Equal(new byte[] { 0x01, 0x01, 0, 0 }, card.readValue(5));
            // 257 minus 258 is -1, stored as FF FF FF FF.
            Assert.True(card.decrementTransfer(5, 5, new byte[] { 0x02, 0x01, 0, 0 }));
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, card.readValue(5));
            // -1 + 1 wraps back to 0.
            Assert.True(card.incrementTransfer(5, 5, new byte[] { 1, 0, 0, 0 }));
            Assert.Equal(new byte[] { 0, 0, 0, 0 }, card.readValue(5));
            // Block 6 now holds plain data without the value layout, so reading it as a value
            // fails.
            Assert.Throws<CardNoResponseException>(() => card.readValue(6));

            Assert.False(card.incrementTransfer(6, 5, new byte[] { 1, 0, 0, 0 }));
            // The earlier authentication covers sector 1 only. Block 8 in sector 2 can't be read
            // or written until sector 2's key B is given.
            Assert.Throws<CardNoResponseException>(() => card.read(8));
            Assert.False(card.write(8, new byte[16]));
            Assert.True(card.authenticate(8, Mifare.MIFARE_KEY_TYPE_B, Hex("B0B1B2B3B4B5")));
            // Block 8 has no entry in the card JSON and reads back as sixteen zero bytes.
            Assert.Equal(new byte[16], card.read(8));
        }

        private class ValueListener : Mifare.onReceiveIncrementListener, Mifare.onReceiveTransferListener
        {
            private readonly CardTests test;
            public ValueListener(CardTests test) { this.test = test; }
            public void onReceiveIncrement(bool isSuc) { test.Hear("increment " + isSuc); }
            public void onReceiveTransfer(bool isSuc) { test.Hear("transfer " + isSuc); }
        }

        private static string Ntag216()
        {
            return StandInReader.Sample("ntag");
        }

        [Fact]
        public void UltralightPagesAndCommands()
        {
            // The Replace calls match the sample file's exact text, spacing included; if that text
            // differs, nothing is replaced and the password check below fails. The card is found
            // as Ntag21x but used through its Ultralight base type.
            Ultralight card = reader.Place<Ntag21x>(Ntag216().Replace("\"password\": \"FFFFFFFF\"", "\"password\": \"12345678\"").Replace("\"pack\": \"0000\"", "\"pack\": \"ABCD\""));
            // One read returns 16 bytes, four pages from the given page, here pages 0 to 3.
            Assert.Equal(Hex("04A1B29FC3D4E5F634480000E1106D00"), card.read(0));
            Assert.True(card.write(4, Hex("CAFEBABE")));
            Assert.Equal(Hex("CAFEBABE"), card.read(4).Take(4));
            // fastRead covers pages 4 to 6 inclusive, 12 bytes: the 4 just written and 8 zero
            // bytes.
            Assert.Equal(Hex("CAFEBABE").Concat(new byte[8]), card.fastRead(4, 6));
            Assert.Equal(Hex("0004040201001303"), card.Version);
            Assert.Equal(3, card.readCnt().Length);
            Assert.False(card.pwdAuth(Hex("FFFFFFFF")));
            Assert.True(card.pwdAuth(Hex("12345678")));
            // Raw 30 04 is the READ command for page 4, so it returns the same bytes as read(4).
            Assert.Equal(Hex("CAFEBABE"), card.transceive(Hex("3004")).Take(4));
            // Page 231 lies past the card's last page.
            Assert.Throws<CardNoResponseException>(() => card.read(231));
        }

        [Fact]
        public void NtagLongReadsWritesAndNdefText()
        {
            Ntag21x card = reader.Place<Ntag21x>(Ntag216());
            // Exactly SIZE_NTAG216 bytes, each i*7 truncated to a byte, so any offset error shows
            // as wrong bytes.
            byte[] data = Enumerable.Range(0, Ntag21x.SIZE_NTAG216).Select(i => (byte)(i * 7)).ToArray();
            List<int> writeRates = new List<int>();
            // Writes from page 4. Schedule records each progress report; there are expected to be
            // several, ending at 100.
            Assert.True(card.longWriteWithScheduleCallback(4, data, new Schedule(writeRates)));
            Assert.True(writeRates.Count > 1);
            Assert.Equal(100, writeRates.Last());
            List<int> readRates = new List<int>();
            // Pages 20 to 225 inclusive are 206 pages. Page 20 is 16 pages after the write's
            // start, so the expected bytes begin at offset 64 and run 824 bytes.
            Assert.Equal(data.Skip(16 * 4).Take(206 * 4), card.longReadWithScheduleCallback(20, 225, new Schedule(readRates)));
            Assert.True(readRates.Count > 1);
            Assert.Equal(100, readRates.Last());
            // Pages 17 to 208 are 192 pages, starting 13 pages (52 bytes) into the data.
            Assert.Equal(data.Skip(13 * 4).Take(192 * 4), card.longRead(17, 208));

            // Data of SIZE_NTAG216 bytes fits from page 4, but four bytes more (one page) make the
            // write throw with ERR_MEMORY_OUT as its message.
            CardNoResponseException e = Assert.Throws<CardNoResponseException>(() => card.longWrite(4, new byte[Ntag21x.SIZE_NTAG216 + 4]));
            Assert.Equal(Ntag21x.ERR_MEMORY_OUT, e.Message);

            string text = "Hello, 你好";
            // The layout checked below is an NDEF message TLV (03, length) holding one short MIME
            // record with header D2 and type "text/plain", then the FE terminator TLV.
            Assert.True(card.NdefTextWrite(text));
            byte[] payload = Encoding.UTF8.GetBytes(text);
            byte[] tlv = card.longRead(4, 11);
            // For "Hello, 你好" the UTF-8 payload is 13 bytes (7 ASCII plus two 3-byte characters).
            // The TLV length is therefore 3 + 10 + 13 = 26, and the terminator sits at index 28,
            // inside the 44 bytes read from 11 pages.
            Assert.Equal(new byte[] { 0x03, (byte)(3 + 10 + payload.Length), 0xD2, 10, (byte)payload.Length }, tlv.Take(5));
            Assert.Equal("text/plain", Encoding.ASCII.GetString(tlv, 5, 10));
            Assert.Equal(text, Encoding.UTF8.GetString(tlv, 15, payload.Length));
            Assert.Equal(0xFE, tlv[15 + payload.Length]);
        }

        private class Schedule : Ntag21x.onReceiveScheduleListener
        {
            private readonly List<int> rates;
            public Schedule(List<int> rates) { this.rates = rates; }
            public void onReceiveSchedule(int rate) { rates.Add(rate); }
        }

        [Fact]
        public void Iso15693BlocksAndLock()
        {
            Iso15693Card card = reader.Place<Iso15693Card>(StandInReader.Sample("iso15693"));
            Assert.Equal(Hex("11223344"), card.read(0));
            // Blocks are four bytes here, so writeMultiple(5, 2, ...) fills blocks 5 and 6 with 8
            // bytes.
            Assert.True(card.write(4, Hex("01020304")));
            Assert.Equal(Hex("01020304"), card.read(4));
            Assert.True(card.writeMultiple(5, 2, Hex("0506070809101112")));
            Assert.Equal(Hex("0506070809101112"), card.ReadMultiple(5, 2));
            // After block 8 is locked, writes to it fail, while block 9 beside it stays writable.
            Assert.True(card.lockBlock(8));
            Assert.False(card.write(8, Hex("AABBCCDD")));
            Assert.True(card.write(9, Hex("AABBCCDD")));
            // Raw frame: flags 22 and command 20 (Read Single Block) addressed with the card's
            // UID, then block number 9. The answer is a 00 response-flag byte followed by the
            // block.
            Assert.Equal(Hex("00AABBCCDD"), card.transceive(Hex("2220").Concat(card.uid).Append((byte)9).ToArray()));
        }

        [Fact]
        public void FelicaCommandsReadAndWrite()
        {
            FeliCa card = reader.Place<FeliCa>(StandInReader.Sample("felica"));
            Assert.Equal("0114b3c4d5e6f708", card.uidToString());
            Assert.Equal(Hex("100B4B428485D0FF"), card.atr);
            card.requestResponse(new FelicaListener(this));
            Assert.Equal(new[] { "mode True 0" }, Heard(1));
            // One service code, 0F09, gives one key version, 0100. Asking for two services with
            // only one two-byte code fails with an empty list.
            card.requestService(1, Hex("0F09"), new FelicaListener(this));
            Assert.Equal("service True 1 0100", Heard(1).Last());
            card.requestService(2, Hex("0F09"), new FelicaListener(this));
            Assert.Equal("service False 0 ", Heard(1).Last());

            byte[] block = Hex("00112233445566778899AABBCCDDEEFF");
            // 80 01 is the two-byte block list element and 00 01 00 the three-byte form; both name
            // block 1, so the block written through one reads back through the other.
            Assert.True(card.write(1, Hex("0F09"), 1, Hex("8001"), block));
            Assert.Equal(block, card.read(1, Hex("0F09"), 1, Hex("8001")));
            Assert.Equal(block, card.read(1, Hex("0F09"), 1, Hex("000100")));
            // Block 9 has no data. A one-byte service code, or a block count of 2 with one
            // element, also throws.
            Assert.Throws<CardNoResponseException>(() => card.read(1, Hex("0F09"), 1, Hex("8009")));
            Assert.Throws<CardNoResponseException>(() => card.read(1, Hex("0F"), 1, Hex("8001")));
            Assert.Throws<CardNoResponseException>(() => card.read(1, Hex("0F09"), 2, Hex("8001")));
            // Zero services makes the write return false rather than throw.
            Assert.False(card.write(0, Hex("0F09"), 1, Hex("8001"), block));

            // Split gives one more piece than there are "no card" lines, so a larger count after
            // the delete means the reader logged a new absence.
            int removals = reader.StandIn.Log.Split("no card").Length;
            // This leaves the shared reader empty for later tests. Place still finds their cards,
            // since it waits for a new card object.
            System.IO.File.Delete(reader.StandIn.CardFile);
            Wait.Until(() => reader.StandIn.Log.Split("no card").Length > removals, "the card to be removed");
            card.requestResponse(new FelicaListener(this));
            Assert.Equal("mode False 0", Heard(1).Last());
        }

        private class FelicaListener : FeliCa.onReceiveRequestResponseListener, FeliCa.onReceiveRequestServiceListener
        {
            private readonly CardTests test;
            public FelicaListener(CardTests test) { this.test = test; }
            public void onReceiveRequestResponse(bool isSuc, byte mode) { test.Hear("mode " + isSuc + " " + mode); }
            public void onReceiveRequestService(bool isSuc, byte pRxNumServices, byte[] pRxServiceList) { test.Hear("service " + isSuc + " " + pRxNumServices + " " + StringTool.byteHexToSting(pRxServiceList)); }
        }

        [Fact]
        public void PsamSuicaBalanceAndCardClose()
        {
            FeliCa card = reader.Place<FeliCa>(StandInReader.Sample("felica"));
            DeviceListener listener = new DeviceListener(this);
            // These requests go through reader.Device rather than the card, with the FeliCa card
            // placed.
            reader.Device.requestRfmSuicaBalance(listener);
            Assert.Equal(new[] { "balance True e803" }, Heard(1));
            reader.Device.requestPSamReset(listener);
            // The reset answer starts with 3b, the ATR's first byte.
            Assert.StartsWith("reset True 3b", Heard(1).Last());
            reader.Device.requestPSamApdu(Hex("0084000004"), listener);
            // The four challenge bytes are random, so only their count (eight hex digits) and 9000
            // are matched.
            Assert.Matches("^apdu True [0-9a-f]{8}9000$", Heard(1).Last());
            reader.Device.requestPSamApdu(Hex("00A4000000"), listener);
            Assert.Equal("apdu True 6d00", Heard(1).Last());
            reader.Device.requestPSamPowerDown(listener);
            Assert.Equal("down True", Heard(1).Last());
            Assert.True(card.close());
        }

        /// <summary>
        /// Formats each device-level answer as "kind flag hex" so that Last can match the PSAM
        /// answers.
        /// </summary>
        private class DeviceListener : DeviceManager.onReceiveRfmSuicaBalanceListener, DeviceManager.onReceivePSamResetListener, DeviceManager.onReceivePSamApduListener, DeviceManager.onReceivePSamPowerDownListener
        {
            private readonly CardTests test;
            public DeviceListener(CardTests test) { this.test = test; }
            public void onReceiveRfmSuicaBalance(bool blnIsSuc, byte[] bytBalance) { test.Hear("balance " + blnIsSuc + " " + StringTool.byteHexToSting(bytBalance)); }
            public void onReceivePSamReset(bool isSuc, byte[] returnData) { test.Hear("reset " + isSuc + " " + StringTool.byteHexToSting(returnData)); }
            public void onReceivePSamApdu(bool isSuc, byte[] returnData) { test.Hear("apdu " + isSuc + " " + StringTool.byteHexToSting(returnData)); }
            public void onReceivePSamPowerDown(bool isSuc) { test.Hear("down " + isSuc); }
        }
    }
}
