/*
 * Runs a console demo for a USB NFC reader. Main registers a DeviceManagerCallback subclass on the
 * shared static UsbNfcDevice, then waits on console input until the user asks to close. When the
 * device reports a connection, a worker thread logs the device version, closes RF and starts
 * automatic card polling. Each successful card detection starts another thread that runs
 * readWriteCardDemo for the reported card type, then beeps if it returned true or closes RF if it
 * returned false. The ID-card callbacks only log and, on success, beep.
 */
using System;
using System.Threading;
using alvitia.DKLog;
using alvitia.nfc.Card;
using alvitia.nfc.DeviceManager;
using alvitia.nfc.DKException;
using alvitia.port.usbhid;
using alvitia.Tool;
using com.landelia.ixnovan.usbhiddemo;


namespace ConsoleApp1
{
    public class Program
    {
        /// <summary>
        /// One device instance is shared by Main, the callback class and readWriteCardDemo, and it
        /// is reached from several worker threads.
        /// </summary>
        private static UsbNfcDevice usbNfcDevice = new UsbNfcDevice();
        private const string TAG = "ConsoleApp1";
        static void Main(string[] args)
        {
            Log.i("Hello word!");

            // Setting the callback is the only setup step; all card work afterwards is driven from
            // the callback methods.
            usbNfcDevice.CallBack = new DeviceManagerCallbackAnonymousInnerClass();
            //等待输入close指令
            while (!((Console.ReadLine() ?? "CLOSE").ToUpper().Contains("CLOSE")))
            {
               
            }

            // Exit ends the process even though worker threads started with new Thread are
            // foreground threads that could otherwise keep it alive.
            Environment.Exit(0);
        }
        /// <summary>
        /// 读写卡
        /// </summary>
        /// <param name="cardType"> 参考UsbNfcDevice.CARD_TYPE_XXX</param>
        /// <returns></returns>
        private static bool readWriteCardDemo(int cardType)
        {
                //读卡各种类型的卡
                switch (cardType)
                {
                    // For an ISO 14443-A CPU card, the code first tries the transit select
                    // command. If that fails, it treats the card as a bank card and tries the
                    // deposit application, then the debit application. The first one that answers
                    // decides which reads follow.
                    case UsbNfcDevice.CARD_TYPE_ISO4443_A:
                        // A direct cast, so getCard must return a CpuCard or null here; a null
                        // card skips all reads and still reaches return true.
                        CpuCard cpuCard = (CpuCard)usbNfcDevice.getCard();
                        if (cpuCard != null)
                        {
                            Log.d("寻到CPU卡->UID:" + cpuCard.uidToString());
                            try
                            {
                                byte[] returnBytes;
                                returnBytes = cpuCard.transceive(SZTCard.SelectMainFileCmdByte);
                                // A reply of two bytes or fewer carries no data beyond a status
                                // word, so the transit application is taken as absent.
                                if (returnBytes.Length <= 2)
                        {
                            Log.d(TAG, "检测到金融IC卡");
                                    // Deposit is tried before debit; the label stored in
                                    // bankCardType records which select answered with data.
                                    returnBytes = cpuCard.transceive(FinancialCard.SelectDepositCardPayFileCmdBytes);
                                    string bankCardType = null;
                                    if (returnBytes.Length <= 2)
                                    {
                            Log.d(TAG, "检测到借记卡");
                                        returnBytes = cpuCard.transceive(FinancialCard.SelectDebitCardPayFileCmdBytes);
                                        // If neither bank select returns data, the card is
                                        // reported as unknown and false makes the caller close RF.
                                        if (returnBytes.Length <= 2)
                                        {
                                            Log.d("未知CPU卡！");
                                            return false;
                                        }
                                        bankCardType = "借记卡";
                        }
                    else
                                    {
                                        bankCardType = "储蓄卡";
                                    }

                                    returnBytes = cpuCard.transceive(FinancialCard.CardNumberCmdBytes);
                                    // Returns null when no card-number field can be found after
                                    // the first four reply bytes, which ends the branch as an
                                    // unknown card.
                                    String cardNumber = FinancialCard.extractCardNumberFromReturnBytes(returnBytes);
                                    if (cardNumber == null)
                                    {
                                        Log.d("未知CPU卡！");
                                        return false;
                                    }

                                    Log.d(bankCardType + "卡号：" + cardNumber);
                            Log.d(TAG, "交易记录：");
                            // Record numbers 1 to 10 go into the command's third byte. A missing
                            // record yields the text 无此记录 rather than null, so the loop always
                            // makes ten requests.
                            for (byte i = 1; i <= 10; i++)
                                    {
                                        returnBytes =
                                            cpuCard.transceive(FinancialCard.getTradingRecordCmdBytes(i));
                                String detail=FinancialCard.extractTradingRecordFromReturnBytes(returnBytes);
                                Log.d(detail);
                                    }
                        }
                    else
                                {
                                    // Transit branch: getBalance returns null unless the reply has
                                    // the exact expected length and status, and a null balance
                                    // ends the branch as an unknown card.
                                    returnBytes = cpuCard.transceive(SZTCard.BalanceCmdByte);
                                    string balance = SZTCard.getBalance(returnBytes);
                                    if (balance == null)
                                    {
                                        Log.d("未知CPU卡！");
                            Log.d(TAG, "");
                                        return false;
                                    }
                                    Log.d("深圳通余额：" + balance);
                            Log.d(TAG, "余额：" + balance);
                            Log.d(TAG, "");
                            // Requests trade records 1 to 10 in turn. getTrade returns null for a
                            // reply of the wrong shape, and concatenating null into the log text
                            // leaves just the level prefix.
                            for (byte i = 1; i <= 10; i++)
                                    {
                                        returnBytes = cpuCard.transceive(SZTCard.getTradeCmdByte(i));
                                        Log.d(SZTCard.getTrade(returnBytes));
                                    }
                        }
                            }
                            catch (CardNoResponseException e)
                {
                                // A CardNoResponseException from any transceive above ends the
                                // whole sequence for this card; returning false makes the caller
                                // close RF.
                                Log.e(e.Message);
                                Log.e(e.StackTrace);
                                return false;
                }
            }
                        // Control reaches here after either bank or transit branch completes, or
                        // when getCard returned null, and the method returns true.
                        break;
                    // The FeliCa, Ultralight, Mifare and T1T cases only log the UID; no data is
                    // read or written.
                    case UsbNfcDevice.CARD_TYPE_FELICA:
                        FeliCa felica = (FeliCa)usbNfcDevice.getCard();
                        if (felica != null)
                        {
                Log.d("寻到feliCa ->UID:" +felica.uidToString());
                        }
                        break;
                    case UsbNfcDevice.CARD_TYPE_ULTRALIGHT:
                        Ntag21x ultralightCard = (Ntag21x)usbNfcDevice.getCard();
                        if (ultralightCard != null)
                        {
                            Log.d("寻到Ultralight卡 ->UID:" + ultralightCard.uidToString());
                        }
                        break;
                    case UsbNfcDevice.CARD_TYPE_MIFARE:
                        Mifare mifareCard = (Mifare)usbNfcDevice.getCard();
                        if (mifareCard != null)
                        {
                            Log.d("寻到Mifare卡->UID:" + mifareCard.uidToString());
                        }
                        break;
                    // For ISO 15693 cards, the code writes block 4 and reads it back, then writes
                    // blocks 5 and 6 together and reads them back.
                    case UsbNfcDevice.CARD_TYPE_ISO15693:
                        Iso15693Card iso15693Card = (Iso15693Card)usbNfcDevice.getCard();
                        if (iso15693Card != null)
                        {
                           Log.d("寻到15693卡->UID:" + iso15693Card.uidToString());
                    Log.d("读块0数据\r\n");
                    try
                    {
                        //写块4 【01020304】 读块4
                        Log.d("写数据01020304到块4");
                        bool result = iso15693Card.write(4, new byte[] { 0x01, 0x02, 0x03, 0x04 });
                        // A failed write is only logged; the read-back below still runs, so the
                        // log shows what the block actually holds.
                        if (result)
                        {
                            Log.d("写数据成功！");
                        }
                        else
                        {
                            Log.d("写数据失败！");
                        }
                        Log.d("读块4数据");
                        byte[] block = iso15693Card.read(4);
                        Log.d("块4数据：" + StringTool.byteHexToSting(block));

                        //写块5、6 【01020304 05060708】 读块5、6
                        Log.d("写数据0102030405060708到块5、6");
                        // Start block 5 and count 2, with 8 data bytes, which is 4 bytes per block
                        // as in the single write to block 4.
                        result = iso15693Card.writeMultiple(5, 2, new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 });
                        if (result)
                        {
                            Log.d("写数据成功！");
                        }
                        else
                        {
                            Log.d("写数据失败！");
                        }
                        Log.d("读块5、6数据");
                        // The count of 2 matches the write above, so the hex log should show the
                        // same 8 bytes if the write succeeded.
                        byte[] multipleBlocks = iso15693Card.ReadMultiple(5, 2);
                        Log.d("块5、6数据：" + StringTool.byteHexToSting(multipleBlocks));
                    }
                    catch (CardNoResponseException e)
                    {
                        Log.e(e.Message);
                        Log.e(e.StackTrace);
                        return false;
                    }
                }
                        break;
                    // For DESFire cards, a raw five-byte APDU is sent through transceive, and the
                    // reply is logged in hex as received.
                    case UsbNfcDevice.CARD_TYPE_DESFire:
                        DESFire desfireCard = (DESFire)usbNfcDevice.getCard();
                        if (desfireCard != null)
                        {
                            Log.d("寻到DESFire卡->UID:" + desfireCard.uidToString());
                            try
                            {
                                /**发送获取随机数APDU命令*/
                        byte[] cmdBytes = new byte[] { 0x00, 0x84, 0x00, 0x00, 0x08 };
                        Log.d("发送获取随机数APDU命令：0084000008");
                                //获取返回值
                                byte[] returnBytes = desfireCard.transceive(cmdBytes);
                                Log.d("返回：" + StringTool.byteHexToSting(returnBytes));
                            }
                            catch (CardNoResponseException e)
                    {
                                Log.e(e.Message);
                                Log.e(e.StackTrace);
                                return false;
                            }
                        }
                        break;
                    case UsbNfcDevice.CARD_TYPE_T1T:
                        Topaz topaz = (Topaz)usbNfcDevice.getCard();
                        if (topaz != null)
                        {
                    Log.d("寻到T1T卡->UID:" + topaz.uidToString());
                        }
                        break;


                }


            // Also reached when cardType matches no case, since the switch has no default.
            return true;

        }

        /// <summary>
        /// Overrides the device manager's callbacks. Card and connection events hand their device
        /// work to new threads so the callback itself returns before any blocking reader I/O.
        /// </summary>
        class DeviceManagerCallbackAnonymousInnerClass : DeviceManagerCallback
        {
            public override void onReceiveConnectionStatus(bool blnIsConnection)
            {
                // True on connect; the disconnect branch only logs.
                if (blnIsConnection)
                {
            Log.i(TAG, "设备已连接");

            // The thread does device I/O, so the callback returns at once instead of waiting on
            // the reader.
            new Thread(() => {
                try
                {
                    // A DeviceNoResponseException here skips the polling setup entirely and is
                    // caught by the outer handler.
                    byte version = usbNfcDevice.getDeviceVersions();
                    // Formats the single version byte as two lowercase hex digits, e.g. 0x5A
                    // becomes "5a".
                    Log.i(string.Format("设备版本：{0:x2}", version));

                    try
                    {
                       usbNfcDevice.closeRf();//For DDK6051、DDK6010 ,close rf before polling card, Be sure to close it after using it
                        usbNfcDevice.startAutoSearchCard(200, 2);//polling card DDK6050 Support repeated polling card，But it is best to close the antenna after each use
                                                              //0.2 second interval

                    }
                    catch (DeviceNoResponseException e)
                    {
                        // Failure of closeRf or startAutoSearchCard is logged only, so the device
                        // stays connected but does not poll.
                        Log.e(e.Message);
                        Log.e(e.StackTrace);
                    }
                }
                catch (DeviceNoResponseException e)
                {
                    Log.e(e.Message);
                    Log.e(e.StackTrace);
                }


            }).Start();



                }
                else
                {
                    Log.i(TAG, "设备已断开连接");

                }

            }
           

            /// <summary>
            /// 寻到卡回调
            /// </summary>
            /// <param name="blnIsSus">是否成功</param>
            /// <param name="cardType">卡类型  参考UsbNfcDevice.CARD_TYPE_XXX</param>
            /// <param name="bytCardSn">卡序列号 UID</param>
            /// <param name="bytCarATS">卡ATS</param>
            public override void onReceiveRfnSearchCard(bool blnIsSus, int cardType, byte[] bytCardSn, byte[] bytCarATS)
            {
                // The base handler runs first, before any logging or card work.
                base.onReceiveRfnSearchCard(blnIsSus, cardType, bytCardSn, bytCarATS);
                // A failed search is ignored; no thread is started and RF is left as the device
                // has it.
                if (blnIsSus)
                {
                    // byteHexToSting returns null for a null array, which prints as empty text in
                    // this concatenation.
                    Log.d(TAG, "Activity接收到激活卡片回调：UID->" + StringTool.byteHexToSting(bytCardSn) + " ATS->" + StringTool.byteHexToSting(bytCarATS));

                    // readWriteCardDemo can block on many transceive calls, so it runs on its own
                    // thread.
                    new Thread(() => {
                        try
                        {
                            //读卡 & 对读到的卡进行操作
                            bool isOK = readWriteCardDemo(cardType);
                            // Three beeps signal a completed card operation; the ID-card success
                            // callback uses two.
                            if (isOK)
                            {
                                //蜂鸣表示本次操作成功
                                usbNfcDevice.openBeep(50, 50, 3);
                            }
                            else
                            {
                                //断开天线，下次才能执行读卡操作
                                usbNfcDevice.closeRf();
                            }
                        }
                        catch (DeviceNoResponseException e)
                        {
                            // Only device-level failures from openBeep or closeRf reach here;
                            // card-level CardNoResponseException is handled inside
                            // readWriteCardDemo.
                            Log.e(e.Message);
                            Log.e(e.StackTrace);
                        }


                    }).Start();
                }
            }

            /******下列方法与DDK无关，开放给二次开发者使用*****/
            /**
         *
         * @param initData 初始化数据
         */
            public override void onReceiveSamVIdStart(byte[] initData)
            {
                // Forwards to the base handler and logs that parsing has started.
                base.onReceiveSamVIdStart(initData);
            Log.i(TAG, "开始解析...");
        }
            /**
             * 解析进度
             *
             * @param rate 进度0-100的值
             */
            public override void onReceiveSamVIdSchedule(int rate)
            {
                base.onReceiveSamVIdSchedule(rate);
                // Logs the rate after a percent sign, e.g. 40 becomes "%40".
                Log.i("%" + rate);
            }
            /**
             * 解析失败回调
             *
             * @param msg
             */
            public override void onReceiveSamVIdException(string msg)
            {
                base.onReceiveSamVIdException(msg);
                // The failure message is written at error level, after the base handler has run.
                Log.e(msg);
            }
            /**
         * 解析未完成回调
         * 一般15S内会收到 失败回调，成功回调 ，解析进度回调，解析未完成回调
         * @param msg
         */
            public override void onReceiveSamVIdNotFinish(string msg)
            {
                // Logs the message at debug level without forwarding it to the base handler.
                Log.d(msg);
            }
            /**
             * 身份证数据响应回调
             * 当身份证放置到指定区域后，SAM芯片处理身份证数据后产生的回调
             * @param idCardData 身份证数据
             */
            public override void onReceiveIDCardData(alvitia.nfc.DKCloudID.IDCardData idCardData)
            {
                // Forwards the data to the base handler; only the success message and a two-beep
                // signal are produced here.
                base.onReceiveIDCardData(idCardData);
            Log.i("解析成功");
            usbNfcDevice.openBeep(50, 50, 2); //发解析成功提示音
        }
        }
    }
}
