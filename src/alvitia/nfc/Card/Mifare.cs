using System;
using System.Runtime.CompilerServices;

namespace alvitia.nfc.Card
{
    /// <summary>
    /// Description£ºMifare Card for Reader
    /// </summary> 
    public class Mifare : Card
    {
        public interface onReceiveAuthenticateListener
        {
            /// <summary>
            /// Callback function for receive authentication responce£¬The return value of isSuc is true for successful verification, and false for failure.
            /// </summary>
            void onReceiveAuthenticate(bool isSuc);
        }

        public interface onReceiveReadListener
        {
            /// <summary>
            /// Callback function for receive Read the response, the return value of isSuc is true for successful verification, and false for failure; returnBytes is the byte stream of block data read.
            /// </summary>
            void onReceiveRead(bool isSuc, byte[] returnBytes);
        }

        public interface onReceiveWriteListener
        {
            /// <summary>
            /// Callback function for receive write the response, isSuc returns true for successful verification, and false for failure.
            /// </summary>
            void onReceiveWrite(bool isSuc);
        }
        public interface onReceiveWriteValueListener
        {
            /// <summary>
            /// Callback function for receive write the response, isSuc returns true for successful verification, and false for failure.
            /// </summary>
            void onReceiveWriteValue(bool isSuc);
        }
        public interface onReceiveReadValueListener
        {
            /// <summary>
            /// Callback function for Receive Read value response, isSuc returns true for successful verification, and false for failure; address is the address of the block data; valueBytes means the byte stream of block data read.
            /// </summary>
            void onReceiveReadValue(bool isSuc, byte address, byte[] valueBytes);
        }

        public interface onReceiveIncrementListener
        {
            void onReceiveIncrement(bool isSuc);
        }

        public interface onReceiveDecrementListener
        {
            void onReceiveDecrement(bool isSuc);
        }

        public interface onReceiveTransferListener
        {
            void onReceiveTransfer(bool isSuc);
        }

        public interface onReceiveRestoreListener
        {
            void onReceiveRestore(bool isSuc);
        }

        public interface onReceiveIncrementTransferListener
        {
            void onReceiveIncrementTransfer(bool isSuc);
        }

        public interface onReceiveDecrementTransferListener
        {
            void onReceiveDecrementTransfer(bool isSuc);
        }

        public interface onReceiveRestoreTransferListener
        {
            void onReceiveRestoreTransfer(bool isSuc);
        }

        public interface onReceiveDataExchangeListener
        {
            void onReceiveDataExchange(bool isSuc, byte[] returnBytes);
        }

        public interface onReceivePersonalizeUidListener
        {
            void onReceivePersonalizeUid(bool isSuc);
        }

        /// <summary>
        /// About back are used to receive the callbacks
        /// </summary>
        public onReceiveAuthenticateListener mOnReceiveAuthenticateListener;
        public onReceiveDataExchangeListener mOnReceiveDataExchangeListener;
        public onReceiveReadListener mOnReceiveReadListener;
        public onReceiveWriteListener mOnReceiveWriteListener;
        public onReceiveIncrementListener mOnReceiveIncrementListener;
        public onReceiveDecrementListener mOnReceiveDecrementListener;
        public onReceiveTransferListener mOnReceiveTransferListener;
        public onReceiveRestoreListener mOnReceiveRestoreListener;
        public onReceiveIncrementTransferListener mOnReceiveIncrementTransferListener;
        public onReceiveDecrementTransferListener mOnReceiveDecrementTransferListener;
        public onReceiveRestoreTransferListener mOnReceiveRestoreTransferListener;
        public onReceivePersonalizeUidListener mOnReceivePersonalizeUidListener;
        public onReceiveReadValueListener mOnReceiveReadValueListener;
        public onReceiveWriteValueListener mOnReceiveWriteValueListener;
        /// <summary>
        /// Authentication type:Key_A
        /// </summary>
        public const byte MIFARE_KEY_TYPE_A = 0x0A;

        /// <summary>
        /// Authentication type:Key_B
        /// </summary>
        public const byte MIFARE_KEY_TYPE_B = 0x0B;

        /// <summary>
        /// This constructor passes no uid or atr to the base class. authenticate sends the base
        /// class uid to the device manager.
        /// </summary>
        public Mifare(DeviceManager.DeviceManager deviceManager) : base(deviceManager)
        {
        }

        /// <summary>
        /// Constructors
        /// </summary>
        public Mifare(DeviceManager.DeviceManager deviceManager, byte[] uid, byte[] atr) : base(deviceManager, uid, atr)
        {
        }

        /// <summary>
        /// Mifare Card Authentication
        /// </summary>
        /// <param name="bBlockNo">Block address</param>
        /// <param name="bKeyType">Authentication type</param>
        /// <param name="pKey">Authentication key according to the authentication key type passed in, authentication key type is A, passed in authentication key A, authentication key type is B, passed in authentication key B</param>
        /// <param name="listener">Listen for verification results</param>
        public virtual void authenticate(byte bBlockNo, byte bKeyType, byte[] pKey, onReceiveAuthenticateListener listener)
        {
            // The listener is stored before the request is sent, so a reply that arrives at once
            // still finds it.
            this.mOnReceiveAuthenticateListener = listener;
            // The card's uid from the base class is passed along with the key, and the block
            // number and key type go to the device manager unchanged.
            deviceManager.requestRfmMifareAuth(bBlockNo, bKeyType, pKey, uid, new onReceiveRfmMifareAuthListenerAnonymousInnerClass(this));
        }

        private class onReceiveRfmMifareAuthListenerAnonymousInnerClass : DeviceManager.DeviceManager.onReceiveRfmMifareAuthListener
        {
            private readonly Mifare outerInstance;

            public onReceiveRfmMifareAuthListenerAnonymousInnerClass(Mifare outerInstance)
            {
                this.outerInstance = outerInstance;
            }

            public void onReceiveRfmMifareAuth(bool isSuc)
            {
                if (outerInstance.mOnReceiveAuthenticateListener != null)
                {
                    outerInstance.mOnReceiveAuthenticateListener.onReceiveAuthenticate(isSuc);
                }
            }
        }

        /// <summary>
        /// Synchronous Mifare Card Authentication
        /// Throws CardNoResponseException when no response arrives within 200ms
        /// </summary>
        /// <param name="bBlockNo">Block address</param>
        /// <param name="bKeyType">Authentication type</param>
        /// <param name="pKey">Authentication keyAccording to the authentication key type passed in, authentication key type is A, passed in authentication key A, authentication key type is B, passed in authentication key B</param>
        public virtual bool authenticate(byte bBlockNo, byte bKeyType, byte[] pKey)
        {
            // One-element arrays act as shared boxes, so the callback object can write results
            // that this method reads after the wait.
            byte[][] returnBytes = new byte[1][];
            bool[] isCmdRunSucFlag = new bool[] {
                false
            };
            // The semaphore starts at 0 with a maximum count of 1, so WaitOne blocks until the
            // callback calls Release exactly once.
            System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);

            authenticate(bBlockNo, bKeyType, pKey, new onReceiveAuthenticateListenerAnonymousInnerClass(this, isCmdRunSucFlag, semaphore));

            bool waitSuc;
            try
            {
                // WaitOne returns false after 200 ms without a Release. That is the only time
                // limit, and it covers the whole request through its callback.
                waitSuc = semaphore.WaitOne(CAR_NO_RESPONSE_TIME_MS);
            }
            catch (Exception e)
            {
                alvitia.DKLog.Log.e(e.StackTrace);
                throw new alvitia.nfc.DKException.CardNoResponseException(CAR_NO_RESPONSE);
            }
            if (!waitSuc)
            {//if the wait times out (200ms), it will throw CardNoResponseException.
                throw new alvitia.nfc.DKException.CardNoResponseException(CAR_NO_RESPONSE);
            }
            // Authentication failure is returned as false and does not throw, unlike the blocking
            // read.
            return isCmdRunSucFlag[0];
        }

        private class onReceiveAuthenticateListenerAnonymousInnerClass : onReceiveAuthenticateListener
        {
            private readonly Mifare outerInstance;

            private bool[] isCmdRunSucFlag;
            private System.Threading.Semaphore semaphore;

            public onReceiveAuthenticateListenerAnonymousInnerClass(Mifare outerInstance, bool[] isCmdRunSucFlag, System.Threading.Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }

            public void onReceiveAuthenticate(bool isCmdRunSuc)
            {
                if (isCmdRunSuc)
                {
                    isCmdRunSucFlag[0] = true;
                }
                else
                {
                    isCmdRunSucFlag[0] = false;
                }
                // Release comes after the flag is set, so the waiting thread never reads the flag
                // before this callback has written it.
                semaphore.Release();
            }
        }

        /// <summary>
        /// These are sent as the first byte of the frame passed to dataExchange, followed by the
        /// block number.
        /// </summary>
        public static readonly byte PHAL_MFC_CMD_RESTORE = 0xC2;
        public static readonly byte PHAL_MFC_CMD_INCREMENT = 0xC1;
        public static readonly byte PHAL_MFC_CMD_DECREMENT = 0xC0;
        public static readonly byte PHAL_MFC_CMD_TRANSFER = 0xB0;
        public static readonly byte PHAL_MFC_CMD_READ = 0x30;
        public static readonly byte PHAL_MFC_CMD_WRITE = 0xA0;
        public static readonly byte PHAL_MFC_CMD_AUTHA = 0x60;
        public static readonly byte PHAL_MFC_CMD_AUTHB = 0x61;
        public static readonly byte PHAL_MFC_CMD_PERSOUID = 0x40;

        /// <summary>
        /// Read block data
        /// </summary>
        /// <param name="blockNo">Read back block address</param>
        /// <param name="listener">Receive callback</param>
        public virtual void read(byte blockNo, onReceiveReadListener listener)
        {
            this.mOnReceiveReadListener = listener;
            // The frame is two bytes: the read command and then the block number.
            byte[] sendData = new byte[] { PHAL_MFC_CMD_READ, blockNo };
            dataExchange(sendData, new onReceiveDataExchangeListenerAnonymousInnerClass(this));
        }

        private class onReceiveDataExchangeListenerAnonymousInnerClass : onReceiveDataExchangeListener
        {
            private readonly Mifare outerInstance;

            public onReceiveDataExchangeListenerAnonymousInnerClass(Mifare outerInstance)
            {
                this.outerInstance = outerInstance;
            }

            public void onReceiveDataExchange(bool isSuc, byte[] returnBytes)
            {
                if (outerInstance.mOnReceiveReadListener != null)
                {
                    outerInstance.mOnReceiveReadListener.onReceiveRead(isSuc, returnBytes);
                }

            }

        }

        /// <summary>
        /// Synchronous read block data
        /// </summary>
        /// <param name="addr">Read back block address</param>
        /// <returns>Block data</returns>
        public virtual byte[] read(byte addr)
        {
            byte[][] returnBytes = new byte[1][];
            bool[] isCmdRunSucFlag = new bool[] {
                false
            };
            System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);

            returnBytes[0] = null;
            read(addr, new onReceiveReadListenerAnonymousInnerClass(this, returnBytes, isCmdRunSucFlag, semaphore));

            bool waitSuc;
            try
            {
                waitSuc = semaphore.WaitOne(CAR_NO_RESPONSE_TIME_MS);
            }
            catch (Exception e)
            {
                alvitia.DKLog.Log.e(e.StackTrace);
                throw new alvitia.nfc.DKException.CardNoResponseException(CAR_NO_RESPONSE);
            }
            if (!waitSuc)
            {//if the wait times out (200ms), it will throw CardNoResponseException.
                throw new alvitia.nfc.DKException.CardNoResponseException(CAR_NO_RESPONSE);
            }
            // A failed read throws CAR_RUN_CMD_FAIL, so a normal return always carries the card's
            // reply bytes.
            if (!isCmdRunSucFlag[0])
            {
                throw new alvitia.nfc.DKException.CardNoResponseException(CAR_RUN_CMD_FAIL);
            }
            else
            {
                return returnBytes[0];
            }
        }

        private class onReceiveReadListenerAnonymousInnerClass : onReceiveReadListener
        {
            private readonly Mifare outerInstance;

            private byte[][] returnBytes;
            private bool[] isCmdRunSucFlag;
            private System.Threading.Semaphore semaphore;

            public onReceiveReadListenerAnonymousInnerClass(Mifare outerInstance, byte[][] returnBytes, bool[] isCmdRunSucFlag, System.Threading.Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.returnBytes = returnBytes;
                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }

            public void onReceiveRead(bool isCmdRunSuc, byte[] bytApduRtnData)
            {
                if (isCmdRunSuc)
                {
                    returnBytes[0] = bytApduRtnData;
                    isCmdRunSucFlag[0] = true;
                }
                else
                {
                    returnBytes[0] = null;
                    isCmdRunSucFlag[0] = false;
                }
                semaphore.Release();
            }
        }

        /// <summary>
        /// write block data
        /// </summary>
        /// <param name="blockNo">Block address to be written</param>
        /// <param name="blockData">Blocks data to be written</param>
        /// <param name="listener">Listener</param>
        public virtual void write(byte blockNo, byte[] blockData, onReceiveWriteListener listener)
        {
            this.mOnReceiveWriteListener = listener;
            // Only the command and block number go in the first frame, and the data follows in a
            // separate exchange.
            byte[] sendData = new byte[] { PHAL_MFC_CMD_WRITE, blockNo };
            dataExchange(sendData, new onReceiveDataExchangeListenerAnonymousInnerClass2(this, blockData));
        }

        private class onReceiveDataExchangeListenerAnonymousInnerClass2 : onReceiveDataExchangeListener
        {
            private readonly Mifare outerInstance;

            private byte[] blockDataTemp;

            public onReceiveDataExchangeListenerAnonymousInnerClass2(Mifare outerInstance, byte[] blockDataTemp)
            {
                this.outerInstance = outerInstance;
                this.blockDataTemp = blockDataTemp;
            }

            public void onReceiveDataExchange(bool isSuc, byte[] returnBytes)
            {
                if (isSuc)
                {
                    // A write goes out in two exchanges. First the command and block number are
                    // sent, then the block data is sent only if the card accepted the first frame.
                    // Swapping or merging the two sends changes what the card receives.
                    outerInstance.dataExchange(blockDataTemp, new onReceiveDataExchangeListenerAnonymousInnerClass3(this, isSuc));
                }
                else
                {
                    // If the first frame fails, the data is never sent and the listener is told
                    // right away.
                    if (outerInstance.mOnReceiveWriteListener != null)
                    {
                        outerInstance.mOnReceiveWriteListener.onReceiveWrite(isSuc);
                    }
                }

            }

            private class onReceiveDataExchangeListenerAnonymousInnerClass3 : onReceiveDataExchangeListener
            {
                private readonly onReceiveDataExchangeListenerAnonymousInnerClass2 outerInstance;

                private bool isSuc;

                public onReceiveDataExchangeListenerAnonymousInnerClass3(onReceiveDataExchangeListenerAnonymousInnerClass2 outerInstance, bool isSuc)
                {
                    this.outerInstance = outerInstance;
                    this.isSuc = isSuc;
                }

                public void onReceiveDataExchange(bool isSuc, byte[] returnBytes)
                {
                    // The result of the second exchange, not the first, decides what the caller
                    // sees.
                    if (outerInstance.outerInstance.mOnReceiveWriteListener != null)
                    {
                        outerInstance.outerInstance.mOnReceiveWriteListener.onReceiveWrite(isSuc);
                    }
                }

            }

        }

        /// <summary>
        /// Synchronous write block data
        /// </summary>
        /// <param name="addr">addr to be written of block</param>
        /// <param name="writeData">Data to be written</param>
        /// <returns>result</returns>
        public virtual bool write(byte addr, byte[] writeData)
        {
            bool[] isCmdRunSucFlag = new bool[] {
                false
            };
            System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);

            write(addr, writeData, new onReceiveWriteListenerAnonymousInnerClass(this, isCmdRunSucFlag, semaphore));

            bool waitSuc;
            try
            {
                waitSuc = semaphore.WaitOne(CAR_NO_RESPONSE_TIME_MS);
            }
            catch (Exception e)
            {
                alvitia.DKLog.Log.e(e.StackTrace);
                throw new alvitia.nfc.DKException.CardNoResponseException(CAR_NO_RESPONSE);
            }
            if (!waitSuc)
            {//if the wait times out (200ms), it will throw CardNoResponseException.
                throw new alvitia.nfc.DKException.CardNoResponseException(CAR_NO_RESPONSE);
            }
            return isCmdRunSucFlag[0];
        }

        private class onReceiveWriteListenerAnonymousInnerClass : onReceiveWriteListener
        {
            private readonly Mifare outerInstance;

            private bool[] isCmdRunSucFlag;
            private System.Threading.Semaphore semaphore;

            public onReceiveWriteListenerAnonymousInnerClass(Mifare outerInstance, bool[] isCmdRunSucFlag, System.Threading.Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }

            public void onReceiveWrite(bool isCmdRunSuc)
            {
                if (isCmdRunSuc)
                {
                    isCmdRunSucFlag[0] = true;
                }
                else
                {
                    isCmdRunSucFlag[0] = false;
                }
                semaphore.Release();
            }
        }

        /// <summary>
        /// Add value into the card's transfer buffer; follow with transfer
        /// </summary>
        /// <param name="bBlockNo">Block address to perform the operation</param>
        /// <param name="pValue">if you want to add 10, then insert byte[]{10,00,00,00}</param>
        /// <param name="listener">Listener</param>
        public virtual void increment(byte bBlockNo, byte[] pValue, onReceiveIncrementListener listener)
        {
            this.mOnReceiveIncrementListener = listener;
            dataExchange(new byte[] { PHAL_MFC_CMD_INCREMENT, bBlockNo }, new onReceiveValueCmdListenerAnonymousInnerClass(this, pValue, isSuc => { if (mOnReceiveIncrementListener != null) mOnReceiveIncrementListener.onReceiveIncrement(isSuc); }));
        }

        /// <summary>
        /// Minus value into the card's transfer buffer; follow with transfer
        /// </summary>
        /// <param name="bBlockNo">Block address to perform the operation</param>
        /// <param name="pValue">if you want to minus 10, then insert byte[]{10,00,00,00}</param>
        /// <param name="listener">Listener</param>
        public virtual void decrement(byte bBlockNo, byte[] pValue, onReceiveDecrementListener listener)
        {
            this.mOnReceiveDecrementListener = listener;
            dataExchange(new byte[] { PHAL_MFC_CMD_DECREMENT, bBlockNo }, new onReceiveValueCmdListenerAnonymousInnerClass(this, pValue, isSuc => { if (mOnReceiveDecrementListener != null) mOnReceiveDecrementListener.onReceiveDecrement(isSuc); }));
        }

        /// <summary>
        /// Transfer
        /// </summary>
        /// <param name="bBlockNo"></param>
        /// <param name="listener"></param>
        public virtual void transfer(byte bBlockNo, onReceiveTransferListener listener)
        {
            this.mOnReceiveTransferListener = listener;
            // The frame is the transfer command and then the destination block number.
            byte[] sendData = new byte[] { PHAL_MFC_CMD_TRANSFER, bBlockNo };
            dataExchange(sendData, new onReceiveDataExchangeListenerAnonymousInnerClass4(this));
        }

        private class onReceiveDataExchangeListenerAnonymousInnerClass4 : onReceiveDataExchangeListener
        {
            private readonly Mifare outerInstance;

            public onReceiveDataExchangeListenerAnonymousInnerClass4(Mifare outerInstance)
            {
                this.outerInstance = outerInstance;
            }

            public void onReceiveDataExchange(bool isSuc, byte[] returnBytes)
            {
                if (outerInstance.mOnReceiveTransferListener != null)
                {
                    outerInstance.mOnReceiveTransferListener.onReceiveTransfer(isSuc);
                }
            }
        }

        /// <summary>
        /// Restore the block's value into the card's transfer buffer; follow with transfer
        /// </summary>
        /// <param name="bBlockNo"></param>
        /// <param name="listener"></param>
        public virtual void restore(byte bBlockNo, onReceiveRestoreListener listener)
        {
            this.mOnReceiveRestoreListener = listener;
            dataExchange(new byte[] { PHAL_MFC_CMD_RESTORE, bBlockNo }, new onReceiveValueCmdListenerAnonymousInnerClass(this, new byte[4], isSuc => { if (mOnReceiveRestoreListener != null) mOnReceiveRestoreListener.onReceiveRestore(isSuc); }));
        }

        /// <summary>
        /// Value commands go out in two exchanges like write: the command and block number, then,
        /// if the card accepted it, the 4-byte value. The second exchange's result is reported.
        /// </summary>
        private class onReceiveValueCmdListenerAnonymousInnerClass : onReceiveDataExchangeListener
        {
            private readonly Mifare outerInstance;
            private byte[] valueTemp;
            private Action<bool> resultTemp;

            public onReceiveValueCmdListenerAnonymousInnerClass(Mifare outerInstance, byte[] valueTemp, Action<bool> resultTemp)
            {
                this.outerInstance = outerInstance;
                this.valueTemp = valueTemp;
                this.resultTemp = resultTemp;
            }

            public void onReceiveDataExchange(bool isSuc, byte[] returnBytes)
            {
                if (isSuc && valueTemp != null)
                {
                    outerInstance.dataExchange(valueTemp, new onReceiveValueCmdListenerAnonymousInnerClass(outerInstance, null, resultTemp));
                }
                else
                {
                    resultTemp(isSuc);
                }
            }
        }

        /// <summary>
        /// Value is transfer added and transferred to the target block
        /// Notice£ºWhen you add the transfer, you need to ensure that the contents of the source block and the destination block are correct.£¨in the value block format£©
        /// </summary>
        /// <param name="bSrcBlockNo">source block address</param>
        /// <param name="bDstBlockNo">dest.block address</param>
        /// <param name="pValue">The data value stored in the add-on transfer, such as you want to add 10, then insert byte[]{10,00,00,00}</param>
        /// <param name="listener">Listener</param>
        public virtual void incrementTransfer(byte bSrcBlockNo, byte bDstBlockNo, byte[] pValue, onReceiveIncrementTransferListener listener)
        {
            this.mOnReceiveIncrementTransferListener = listener;

            // The source block is read first so that its current value can be checked and used for
            // the new total.
            read(bSrcBlockNo, new onReceiveReadListenerAnonymousInnerClass2(this, bDstBlockNo, pValue));
        }

        private class onReceiveReadListenerAnonymousInnerClass2 : onReceiveReadListener
        {
            private readonly Mifare outerInstance;

            private byte dstBlockNoTemp;
            private byte[] pValueTemp;

            public onReceiveReadListenerAnonymousInnerClass2(Mifare outerInstance, byte dstBlockNoTemp, byte[] pValueTemp)
            {
                this.outerInstance = outerInstance;
                this.dstBlockNoTemp = dstBlockNoTemp;
                this.pValueTemp = pValueTemp;
            }

            public void onReceiveRead(bool isSuc, byte[] returnBytes)
            {
                // A failed read and a block that is not in value format both end the chain here
                // with false, and nothing is written.
                if (!isSuc || !outerInstance.CheckValueBlockFormat(returnBytes))
                {
                    if (outerInstance.mOnReceiveIncrementTransferListener != null)
                        outerInstance.mOnReceiveIncrementTransferListener.onReceiveIncrementTransfer(false);
                    return;
                }
                // Both values are masked to 0..0xFFFFFFFF so the sum is done on unsigned 32-bit
                // amounts in a long and cannot overflow the long. For example, 10 + 5 = 15.
                long value = outerInstance.getValue(returnBytes) & 0xFFFFFFFFL;
                long amount = outerInstance.getValue(pValueTemp) & 0xFFFFFFFFL;

                // A sum above 0xFFFFFFFF wraps into 32 bits, as the card's own increment does.
                if (value + amount > 0xFFFFFFFFL)
                {
                    value = value + amount - 0x100000000L;
                }
                else
                {
                    value += amount;
                }
                byte[] valueBytes = outerInstance.getValueBytes(value);
                // The new block is built with the destination block number as its address byte, so
                // the source block's address byte is not carried over.
                byte[] block = outerInstance.createValueBlock(valueBytes, dstBlockNoTemp);
                // This write goes through dataExchange, which replaces
                // mOnReceiveDataExchangeListener. The read that started this chain has already
                // delivered its result, so nothing is lost.
                outerInstance.write(dstBlockNoTemp, block, new onReceiveWriteListenerAnonymousInnerClass2(this, isSuc));
            }

            private class onReceiveWriteListenerAnonymousInnerClass2 : onReceiveWriteListener
            {
                private readonly onReceiveReadListenerAnonymousInnerClass2 outerInstance;

                /// <summary>
                /// This stored flag is never read. The callback below uses its own parameter.
                /// </summary>
                private bool isSuc;

                public onReceiveWriteListenerAnonymousInnerClass2(onReceiveReadListenerAnonymousInnerClass2 outerInstance, bool isSuc)
                {
                    this.outerInstance = outerInstance;
                    this.isSuc = isSuc;
                }

                public void onReceiveWrite(bool isSuc)
                {
                    if (outerInstance.outerInstance.mOnReceiveIncrementTransferListener != null)
                        outerInstance.outerInstance.mOnReceiveIncrementTransferListener.onReceiveIncrementTransfer(isSuc);
                }
            }
        }

        /// <summary>
        /// Sync Value is transfer added and transferred to the target block
        /// Notice£ºWhen you add the transfer, you need to ensure that the contents of the source block and the destination block are correct.£¨in the value block format£©
        /// </summary>
        /// <param name="bSrcBlockNo">source block address</param>
        /// <param name="bDstBlockNo">dest.block address</param>
        /// <param name="pValue">The data value stored in the add-on transfer, such as you want to add 10, then insert byte[]{10,00,00,00}</param>
        /// <returns>result</returns>
        public virtual bool incrementTransfer(byte bSrcBlockNo, byte bDstBlockNo, byte[] pValue)
        {
            byte[][] returnBytes = new byte[1][];
            bool[] isCmdRunSucFlag = new bool[] {
                false
            };
            System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);

            incrementTransfer(bSrcBlockNo, bDstBlockNo, pValue, new onReceiveIncrementTransferListenerAnonymousInnerClass(this, isCmdRunSucFlag, semaphore));

            bool waitSuc;
            try
            {
                // The 200 ms limit covers the whole chain of reading the source block, building
                // the value block and doing both write exchanges.
                waitSuc = semaphore.WaitOne(CAR_NO_RESPONSE_TIME_MS);
            }
            catch (Exception e)
            {
                alvitia.DKLog.Log.e(e.StackTrace);
                throw new alvitia.nfc.DKException.CardNoResponseException(CAR_NO_RESPONSE);
            }
            if (!waitSuc)
            {//if the wait times out (200ms), it will throw CardNoResponseException.
                throw new alvitia.nfc.DKException.CardNoResponseException(CAR_NO_RESPONSE);
            }

            return isCmdRunSucFlag[0];
        }

        private class onReceiveIncrementTransferListenerAnonymousInnerClass : onReceiveIncrementTransferListener
        {
            private readonly Mifare outerInstance;

            private bool[] isCmdRunSucFlag;
            private System.Threading.Semaphore semaphore;

            public onReceiveIncrementTransferListenerAnonymousInnerClass(Mifare outerInstance, bool[] isCmdRunSucFlag, System.Threading.Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }

            public void onReceiveIncrementTransfer(bool isCmdRunSuc)
            {
                if (isCmdRunSuc)
                {
                    isCmdRunSucFlag[0] = true;
                }
                else
                {
                    isCmdRunSucFlag[0] = false;
                }
                semaphore.Release();
            }
        }

        /// <summary>
        /// Subtract the value and transfer it to the target block
        /// Notice£ºWhen you add the transfer, you need to ensure that the contents of the source block and the destination block are correct.£¨in the value block format£©
        /// </summary>
        /// <param name="bSrcBlockNo">source block address</param>
        /// <param name="bDstBlockNo">dest.block address</param>
        /// <param name="pValue">The data value stored in the add-on transfer, such as you want to minus 10, then insert byte[]{10,00,00,00}</param>
        /// <param name="listener">Listener</param>
        public virtual void decrementTransfer(byte bSrcBlockNo, byte bDstBlockNo, byte[] pValue, onReceiveDecrementTransferListener listener)
        {
            this.mOnReceiveDecrementTransferListener = listener;

            // The source block is read first so that its current value can be checked and used for
            // the new total.
            read(bSrcBlockNo, new onReceiveReadListenerAnonymousInnerClass3(this, bDstBlockNo, pValue));
        }

        private class onReceiveReadListenerAnonymousInnerClass3 : onReceiveReadListener
        {
            private readonly Mifare outerInstance;

            private byte dstBlockNoTemp;
            private byte[] pValueTemp;

            public onReceiveReadListenerAnonymousInnerClass3(Mifare outerInstance, byte dstBlockNoTemp, byte[] pValueTemp)
            {
                this.outerInstance = outerInstance;
                this.dstBlockNoTemp = dstBlockNoTemp;
                this.pValueTemp = pValueTemp;
            }

            public void onReceiveRead(bool isSuc, byte[] returnBytes)
            {
                // On a failed read or a malformed source block the listener gets false and the
                // destination is left untouched.
                if (!isSuc || !outerInstance.CheckValueBlockFormat(returnBytes))
                {
                    if (outerInstance.mOnReceiveDecrementTransferListener != null)
                        outerInstance.mOnReceiveDecrementTransferListener.onReceiveDecrementTransfer(false);
                    return;
                }
                // The values are masked as in incrementTransfer. For example, 10 - 3 = 7.
                long value = outerInstance.getValue(returnBytes) & 0xFFFFFFFFL;
                long amount = outerInstance.getValue(pValueTemp) & 0xFFFFFFFFL;

                // A negative difference wraps into 32 bits. For example, 3 - 10 gives 0xFFFFFFF9.
                if (value - amount < 0)
                {
                    value = 0x100000000L + (value - amount);
                }
                else
                {
                    value -= amount;
                }
                byte[] valueBytes = outerInstance.getValueBytes(value);
                byte[] block = outerInstance.createValueBlock(valueBytes, dstBlockNoTemp);
                outerInstance.write(dstBlockNoTemp, block, new onReceiveWriteListenerAnonymousInnerClass3(this, isSuc));
            }

            private class onReceiveWriteListenerAnonymousInnerClass3 : onReceiveWriteListener
            {
                private readonly onReceiveReadListenerAnonymousInnerClass3 outerInstance;

                private bool isSuc;

                public onReceiveWriteListenerAnonymousInnerClass3(onReceiveReadListenerAnonymousInnerClass3 outerInstance, bool isSuc)
                {
                    this.outerInstance = outerInstance;
                    this.isSuc = isSuc;
                }

                public void onReceiveWrite(bool isSuc)
                {
                    if (outerInstance.outerInstance.mOnReceiveDecrementTransferListener != null)
                        outerInstance.outerInstance.mOnReceiveDecrementTransferListener.onReceiveDecrementTransfer(isSuc);
                }
            }
        }

        /// <summary>
        /// Sync Subtract the value and transfer it to the target block
        /// Notice£ºWhen you add the transfer, you need to ensure that the contents of the source block and the destination block are correct.£¨in the value block format£©
        /// </summary>
        /// <param name="bSrcBlockNo">source block address</param>
        /// <param name="bDstBlockNo">dest.block address</param>
        /// <param name="pValue">The data value stored in the add-on transfer, such as you want to minus 10, then insert byte[]{10,00,00,00}</param>
        /// <returns>result</returns>
        public virtual bool decrementTransfer(byte bSrcBlockNo, byte bDstBlockNo, byte[] pValue)
        {
            byte[][] returnBytes = new byte[1][];
            bool[] isCmdRunSucFlag = new bool[] {
                false
            };
            System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);

            // The 200 ms limit covers the read and both write exchanges together.
            decrementTransfer(bSrcBlockNo, bDstBlockNo, pValue, new onReceiveDecrementTransferListenerAnonymousInnerClass(this, isCmdRunSucFlag, semaphore));

            bool waitSuc;
            try
            {
                waitSuc = semaphore.WaitOne(CAR_NO_RESPONSE_TIME_MS);
            }
            catch (Exception e)
            {
                alvitia.DKLog.Log.e(e.StackTrace);
                throw new alvitia.nfc.DKException.CardNoResponseException(CAR_NO_RESPONSE);
            }
            if (!waitSuc)
            {//if the wait times out (200ms), it will throw CardNoResponseException.
                throw new alvitia.nfc.DKException.CardNoResponseException(CAR_NO_RESPONSE);
            }
            return isCmdRunSucFlag[0];
        }

        private class onReceiveDecrementTransferListenerAnonymousInnerClass : onReceiveDecrementTransferListener
        {
            private readonly Mifare outerInstance;

            private bool[] isCmdRunSucFlag;
            private System.Threading.Semaphore semaphore;

            public onReceiveDecrementTransferListenerAnonymousInnerClass(Mifare outerInstance, bool[] isCmdRunSucFlag, System.Threading.Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }

            public void onReceiveDecrementTransfer(bool isCmdRunSuc)
            {
                if (isCmdRunSuc)
                {
                    isCmdRunSucFlag[0] = true;
                }
                else
                {
                    isCmdRunSucFlag[0] = false;
                }
                semaphore.Release();
            }
        }

        /// <summary>
        /// Restore the value and transfer it to the destination block
        /// </summary>
        /// <param name="bSrcBlockNo">source block address</param>
        /// <param name="bDstBlockNo">dest.block address</param>
        /// <param name="listener">Listener</param>
        public virtual void restoreTransfer(byte bSrcBlockNo, byte bDstBlockNo, onReceiveRestoreTransferListener listener)
        {
            this.mOnReceiveRestoreTransferListener = listener;

            // The transfer to the destination runs only after restore reports success through this
            // listener.
            restore(bSrcBlockNo, new onReceiveRestoreListenerAnonymousInnerClass(this, bDstBlockNo));
        }

        private class onReceiveRestoreListenerAnonymousInnerClass : onReceiveRestoreListener
        {
            private readonly Mifare outerInstance;

            private byte dstBlockNoTemp;

            public onReceiveRestoreListenerAnonymousInnerClass(Mifare outerInstance, byte dstBlockNoTemp)
            {
                this.outerInstance = outerInstance;
                this.dstBlockNoTemp = dstBlockNoTemp;
            }

            public void onReceiveRestore(bool isSuc)
            {
                // On failure the restore-transfer listener is told and no transfer is sent.
                if (!isSuc)
                {
                    if (outerInstance.mOnReceiveRestoreTransferListener != null)
                    {
                        outerInstance.mOnReceiveRestoreTransferListener.onReceiveRestoreTransfer(isSuc);
                        return;
                    }
                }
                else
                    //Execution after recovery succeeded transfer
                    outerInstance.transfer(dstBlockNoTemp, new onReceiveTransferListenerAnonymousInnerClass(this, isSuc));
            }

            private class onReceiveTransferListenerAnonymousInnerClass : onReceiveTransferListener
            {
                private readonly onReceiveRestoreListenerAnonymousInnerClass outerInstance;

                /// <summary>
                /// This stored flag is never read. The callback below uses its own parameter.
                /// </summary>
                private bool isSuc;

                public onReceiveTransferListenerAnonymousInnerClass(onReceiveRestoreListenerAnonymousInnerClass outerInstance, bool isSuc)
                {
                    this.outerInstance = outerInstance;
                    this.isSuc = isSuc;
                }

                public void onReceiveTransfer(bool isSuc)
                {
                    if (outerInstance.outerInstance.mOnReceiveRestoreTransferListener != null)
                    {
                        outerInstance.outerInstance.mOnReceiveRestoreTransferListener.onReceiveRestoreTransfer(isSuc);
                    }
                }
            }
        }

        /// <summary>
        /// Restore the value and transfer it to the destination block
        /// </summary>
        /// <param name="bSrcBlockNo">source block address</param>
        /// <param name="bDstBlockNo">dest.block address</param>
        /// <returns>result</returns>
        public virtual bool restoreTransfer(byte bSrcBlockNo, byte bDstBlockNo)
        {
            byte[][] returnBytes = new byte[1][];
            bool[] isCmdRunSucFlag = new bool[] {
                false
            };
            System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);

            restoreTransfer(bSrcBlockNo, bDstBlockNo, new onReceiveRestoreTransferListenerAnonymousInnerClass(this, isCmdRunSucFlag, semaphore));

            bool waitSuc;
            try
            {
                // The 200 ms limit covers the restore and the following transfer together.
                waitSuc = semaphore.WaitOne(CAR_NO_RESPONSE_TIME_MS);
            }
            catch (Exception e)
            {
                alvitia.DKLog.Log.e(e.StackTrace);
                throw new alvitia.nfc.DKException.CardNoResponseException(CAR_NO_RESPONSE);
            }
            if (!waitSuc)
            {//if the wait times out (200ms), it will throw CardNoResponseException.
                throw new alvitia.nfc.DKException.CardNoResponseException(CAR_NO_RESPONSE);
            }

            return isCmdRunSucFlag[0];
        }

        private class onReceiveRestoreTransferListenerAnonymousInnerClass : onReceiveRestoreTransferListener
        {
            private readonly Mifare outerInstance;

            private bool[] isCmdRunSucFlag;
            private System.Threading.Semaphore semaphore;

            public onReceiveRestoreTransferListenerAnonymousInnerClass(Mifare outerInstance, bool[] isCmdRunSucFlag, System.Threading.Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }

            public void onReceiveRestoreTransfer(bool isCmdRunSuc)
            {
                if (isCmdRunSuc)
                {
                    isCmdRunSucFlag[0] = true;
                }
                else
                {
                    isCmdRunSucFlag[0] = false;
                }
                semaphore.Release();
            }
        }

        /// <summary>
        /// Mifare Card Persoalize didn't finished.
        /// </summary>
        /// <param name="bUidType">00£ºNUID 01£ºRID A pseudo-random NUID will be used. NOT finished.</param>
        /// <param name="listener">Listener</param>
        public virtual void personalizeUid(byte bUidType, onReceivePersonalizeUidListener listener)
        {
            this.mOnReceivePersonalizeUidListener = listener;
            // The frame is the personalize command and then the UID type byte, passed through
            // unchanged.
            byte[] sendData = new byte[] { PHAL_MFC_CMD_PERSOUID, bUidType };
            dataExchange(sendData, new onReceiveDataExchangeListenerAnonymousInnerClass5(this));
        }

        private class onReceiveDataExchangeListenerAnonymousInnerClass5 : onReceiveDataExchangeListener
        {
            private readonly Mifare outerInstance;

            public onReceiveDataExchangeListenerAnonymousInnerClass5(Mifare outerInstance)
            {
                this.outerInstance = outerInstance;
            }

            public void onReceiveDataExchange(bool isSuc, byte[] returnBytes)
            {
                if (outerInstance.mOnReceivePersonalizeUidListener != null)
                {
                    outerInstance.mOnReceivePersonalizeUidListener.onReceivePersonalizeUid(isSuc);
                }
            }
        }

        /// <summary>
        /// Sync Mifare Card Persoalize didn't finished.
        /// </summary>
        /// <param name="bUidType">00£ºNUID 01£ºRID A pseudo-random NUID will be used. NOT finished</param>
        /// <returns>result</returns>
        public virtual bool personalizeUid(byte bUidType)
        {
            bool[] isCmdRunSucFlag = new bool[] {
                false
            };
            System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);

            personalizeUid(bUidType, new onReceivePersonalizeUidListenerAnonymousInnerClass(this, isCmdRunSucFlag, semaphore));

            bool waitSuc;
            try
            {
                waitSuc = semaphore.WaitOne(CAR_NO_RESPONSE_TIME_MS);
            }
            catch (Exception e)
            {
                alvitia.DKLog.Log.e(e.StackTrace);
                throw new alvitia.nfc.DKException.CardNoResponseException(CAR_NO_RESPONSE);
            }
            if (!waitSuc)
            {//if the wait times out (200ms), it will throw CardNoResponseException.
                throw new alvitia.nfc.DKException.CardNoResponseException(CAR_NO_RESPONSE);
            }
            return isCmdRunSucFlag[0];
        }

        private class onReceivePersonalizeUidListenerAnonymousInnerClass : onReceivePersonalizeUidListener
        {
            private readonly Mifare outerInstance;

            private bool[] isCmdRunSucFlag;
            private System.Threading.Semaphore semaphore;

            public onReceivePersonalizeUidListenerAnonymousInnerClass(Mifare outerInstance, bool[] isCmdRunSucFlag, System.Threading.Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }

            public void onReceivePersonalizeUid(bool isCmdRunSuc)
            {
                if (isCmdRunSuc)
                {
                    isCmdRunSucFlag[0] = true;
                }
                else
                {
                    isCmdRunSucFlag[0] = false;
                }
                semaphore.Release();
            }
        }

        /// <summary>
        /// Read block data and format the data into a numeric value for callback functions.
        /// </summary>
        /// <param name="bBlockNo">Read back block address</param>
        /// <param name="listener">Receive callback</param>
        public virtual void readValue(byte bBlockNo, onReceiveReadValueListener listener)
        {
            this.mOnReceiveReadValueListener = listener;
            read(bBlockNo, new onReceiveReadListenerAnonymousInnerClass4(this));
        }

        private class onReceiveReadListenerAnonymousInnerClass4 : onReceiveReadListener
        {
            private readonly Mifare outerInstance;

            public onReceiveReadListenerAnonymousInnerClass4(Mifare outerInstance)
            {
                this.outerInstance = outerInstance;
            }

            public void onReceiveRead(bool isSuc, byte[] returnBytes)
            {
                // The format check runs before any index into returnBytes. It guarantees exactly
                // 16 bytes, so indexes 0-3 and 12 are in range below it.
                if (!isSuc || !outerInstance.CheckValueBlockFormat(returnBytes))
                {
                    if (outerInstance.mOnReceiveReadValueListener != null)
                    {
                        // This path reports failure, address 0 and null value bytes.
                        outerInstance.mOnReceiveReadValueListener.onReceiveReadValue(false, 0, null);
                    }
                }
                else
                {
                    if (outerInstance.mOnReceiveReadValueListener != null)
                    {
                        // The caller gets only the four value bytes, as a new array, together with
                        // byte 12 as the address.
                        byte[] valueBytes = new byte[] { returnBytes[0], returnBytes[1], returnBytes[2], returnBytes[3] };
                        outerInstance.mOnReceiveReadValueListener.onReceiveReadValue(isSuc, returnBytes[12], valueBytes);
                    }
                }
            }

        }

        /// <summary>
        /// Synchronize Read block data and format the data into a numeric value for callback functions.
        /// </summary>
        /// <param name="addr">Read back block address</param>
        public virtual byte[] readValue(byte addr)
        {
            byte[][] returnBytes = new byte[1][];
            bool[] isCmdRunSucFlag = new bool[] {
                false
            };
            System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);

            returnBytes[0] = null;

            readValue(addr, new onReceiveReadValueListenerAnonymousInnerClass(this, returnBytes, isCmdRunSucFlag, semaphore));

            bool waitSuc;
            try
            {
                // The 200 ms limit covers the read and the format check.
                waitSuc = semaphore.WaitOne(CAR_NO_RESPONSE_TIME_MS);
            }
            catch (Exception e)
            {
                alvitia.DKLog.Log.e(e.StackTrace);
                throw new alvitia.nfc.DKException.CardNoResponseException(CAR_NO_RESPONSE);
            }
            if (!waitSuc)
            {//if the wait times out (200ms), it will throw CardNoResponseException.
                throw new alvitia.nfc.DKException.CardNoResponseException(CAR_NO_RESPONSE);
            }
            // A failed read or a block that is not in value format both end here as
            // CAR_RUN_CMD_FAIL.
            if (!isCmdRunSucFlag[0])
            {
                throw new alvitia.nfc.DKException.CardNoResponseException(CAR_RUN_CMD_FAIL);
            }
            else
            {
                return returnBytes[0];
            }
        }

        private class onReceiveReadValueListenerAnonymousInnerClass : onReceiveReadValueListener
        {
            private readonly Mifare outerInstance;

            private byte[][] returnBytes;
            private bool[] isCmdRunSucFlag;
            private System.Threading.Semaphore semaphore;

            public onReceiveReadValueListenerAnonymousInnerClass(Mifare outerInstance, byte[][] returnBytes, bool[] isCmdRunSucFlag, System.Threading.Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.returnBytes = returnBytes;
                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }

            public void onReceiveReadValue(bool isSuc, byte address, byte[] valueBytes)
            {
                if (isSuc)
                {
                    returnBytes[0] = valueBytes;
                    isCmdRunSucFlag[0] = true;
                }
                else
                {
                    returnBytes[0] = null;
                    isCmdRunSucFlag[0] = false;
                }
                semaphore.Release();
            }
        }

        /// <summary>
        /// Write value data to block 
        /// </summary>
        /// <param name="bBlockNo">The block address to be written</param>
        /// <param name="pValue">The blocks contain data to be written, such as you want to write data is 15£¬the pValue need insert  new byte[] {0x0F£¬0x00£¬0x00£¬0x00} </param>
        /// <param name="pAddrData">The address data for the block to be written, which is used by the "transmitted by address" out of the block data.</param>
        /// <param name="listener">Listener</param>
        public virtual void writeValue(byte bBlockNo, byte[] pValue, byte pAddrData, onReceiveWriteValueListener listener)
        {
            this.mOnReceiveWriteValueListener = listener;
            // The value block is built from the first four bytes of pValue, with pAddrData copied
            // into bytes 12 and 14.
            byte[] block = createValueBlock(pValue, pAddrData);
            write(bBlockNo, block, new onReceiveWriteListenerAnonymousInnerClass4(this));
        }

        private class onReceiveWriteListenerAnonymousInnerClass4 : onReceiveWriteListener
        {
            private readonly Mifare outerInstance;

            public onReceiveWriteListenerAnonymousInnerClass4(Mifare outerInstance)
            {
                this.outerInstance = outerInstance;
            }

            public void onReceiveWrite(bool isSuc)
            {
                if (outerInstance.mOnReceiveWriteValueListener != null)
                {
                    outerInstance.mOnReceiveWriteValueListener.onReceiveWriteValue(isSuc);
                }
            }
        }

        /// <summary>
        /// Sync Write value data to block 
        /// </summary>
        /// <param name="bBlockNo">The block address to be written</param>
        /// <param name="pValue">The blocks contain data to be written, such as you want to write data is 15£¬the pValue need insert  new byte[] {0x0F£¬0x00£¬0x00£¬0x00} </param>
        /// <param name="pAddrData">The address data for the block to be written, which is used by the "transmitted by address" out of the block data.</param>
        /// <returns>result</returns>
        public virtual bool writeValue(byte bBlockNo, byte[] pValue, byte pAddrData)
        {
            bool[] isCmdRunSucFlag = new bool[] {
                false
            };
            System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);

            writeValue(bBlockNo, pValue, pAddrData, new onReceiveWriteValueListenerAnonymousInnerClass(this, isCmdRunSucFlag, semaphore));

            bool waitSuc;
            try
            {
                // The 200 ms limit covers both write exchanges.
                waitSuc = semaphore.WaitOne(CAR_NO_RESPONSE_TIME_MS);
            }
            catch (Exception e)
            {
                alvitia.DKLog.Log.e(e.StackTrace);
                throw new alvitia.nfc.DKException.CardNoResponseException(CAR_NO_RESPONSE);
            }
            if (!waitSuc)
            {//if the wait times out (200ms), it will throw CardNoResponseException.
                throw new alvitia.nfc.DKException.CardNoResponseException(CAR_NO_RESPONSE);
            }
            return isCmdRunSucFlag[0];
        }

        private class onReceiveWriteValueListenerAnonymousInnerClass : onReceiveWriteValueListener
        {
            private readonly Mifare outerInstance;

            private bool[] isCmdRunSucFlag;
            private System.Threading.Semaphore semaphore;

            public onReceiveWriteValueListenerAnonymousInnerClass(Mifare outerInstance, bool[] isCmdRunSucFlag, System.Threading.Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }

            public void onReceiveWriteValue(bool isCmdRunSuc)
            {
                if (isCmdRunSuc)
                {
                    isCmdRunSucFlag[0] = true;
                }
                else
                {
                    isCmdRunSucFlag[0] = false;
                }
                semaphore.Release();
            }
        }

        /// <summary>
        /// Mifare Card Data Exchange
        /// </summary>
        /// <param name="dataBytes">Data to be written</param>
        /// <param name="listener">Listener</param>
        public virtual void dataExchange(byte[] dataBytes, onReceiveDataExchangeListener listener)
        {
            // There is one field for the data-exchange listener per instance, and every read,
            // write and transfer goes through it. Each new call replaces it, so only one exchange
            // at a time can get its reply on a given Mifare.
            this.mOnReceiveDataExchangeListener = listener;
            // The reply is looked up through the field when it arrives, not bound at call time, so
            // a later dataExchange call redirects an earlier reply.
            this.deviceManager.requestRfmMifareDataExchange(dataBytes, new onReceiveRfmMifareDataExchangeListenerAnonymousInnerClass(this));
        }

        private class onReceiveRfmMifareDataExchangeListenerAnonymousInnerClass : DeviceManager.DeviceManager.onReceiveRfmMifareDataExchangeListener
        {
            private readonly Mifare outerInstance;

            public onReceiveRfmMifareDataExchangeListenerAnonymousInnerClass(Mifare outerInstance)
            {
                this.outerInstance = outerInstance;
            }

            public void onReceiveRfmMifareDataExchange(bool isSuc, byte[] returnData)
            {
                if (outerInstance.mOnReceiveDataExchangeListener != null)
                {
                    outerInstance.mOnReceiveDataExchangeListener.onReceiveDataExchange(isSuc, returnData);
                }
            }
        }

        /// <summary>
        /// Synchronous data exchange with the card
        /// </summary>
        /// <param name="data">Data to be sent</param>
        /// <returns>result of callback Data</returns>
        public virtual byte[] transceive(byte[] data)
        {
            byte[][] returnBytes = new byte[1][];
            bool[] isCmdRunSucFlag = new bool[] {
                false
            };
            System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);

            // The reply box starts as null and stays null unless the exchange succeeds.
            returnBytes[0] = null;

            dataExchange(data, new onReceiveDataExchangeListenerAnonymousInnerClass6(this, returnBytes, isCmdRunSucFlag, semaphore));

            bool waitSuc;
            try
            {
                // The 200 ms limit covers a single raw exchange. Data is sent as given, with no
                // command byte added.
                waitSuc = semaphore.WaitOne(CAR_NO_RESPONSE_TIME_MS);
            }
            catch (Exception e)
            {
                alvitia.DKLog.Log.e(e.StackTrace);
                throw new alvitia.nfc.DKException.CardNoResponseException(CAR_NO_RESPONSE);
            }
            if (!waitSuc)
            {//if the wait times out (200ms), it will throw CardNoResponseException.
                throw new alvitia.nfc.DKException.CardNoResponseException(CAR_NO_RESPONSE);
            }
            // A failed exchange throws, so a normal return holds the card's reply.
            if (!isCmdRunSucFlag[0])
            {
                throw new alvitia.nfc.DKException.CardNoResponseException(CAR_RUN_CMD_FAIL);
            }
            else
            {
                return returnBytes[0];
            }
        }

        private class onReceiveDataExchangeListenerAnonymousInnerClass6 : onReceiveDataExchangeListener
        {
            private readonly Mifare outerInstance;

            private byte[][] returnBytes;
            private bool[] isCmdRunSucFlag;
            private System.Threading.Semaphore semaphore;

            public onReceiveDataExchangeListenerAnonymousInnerClass6(Mifare outerInstance, byte[][] returnBytes, bool[] isCmdRunSucFlag, System.Threading.Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.returnBytes = returnBytes;
                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }

            public void onReceiveDataExchange(bool isCmdRunSuc, byte[] bytApduRtnData)
            {
                if (isCmdRunSuc)
                {
                    returnBytes[0] = bytApduRtnData;
                    isCmdRunSucFlag[0] = true;
                }
                else
                {
                    returnBytes[0] = null;
                    isCmdRunSucFlag[0] = false;
                }
                semaphore.Release();
            }
        }

        /// <summary>
        /// Check value block format
        /// </summary>
        /// <param name="pBlock">Block data to be detected</param>
        /// <returns>return the check result. Return ture, the data block is in the correct format; on the contrary, the data block is the wrong format</returns>
        public virtual bool CheckValueBlockFormat(byte[] pBlock)
        {
            // Only a 16-byte block can pass, and null is treated as invalid rather than as an
            // error.
            if (pBlock == null || pBlock.Length != 16)
                return false;

            // A value block is valid only when bytes 0-3 equal bytes 8-11, bytes 4-7 are their
            // bitwise inverse, bytes 12 and 14 are equal, bytes 13 and 15 are equal, and byte 12
            // is the inverse of byte 13. Any one mismatch rejects the whole block.
            if ((pBlock[0] != pBlock[8] || pBlock[1] != pBlock[9] || pBlock[2] != pBlock[10] || pBlock[3] != pBlock[11] ||
                pBlock[4] != (byte)((pBlock[0] & 0xFF) ^ 0xFF) || pBlock[5] != (byte)((pBlock[1] & 0xFF) ^ 0xFF) || pBlock[6] != (byte)((pBlock[2] & 0xFF) ^ 0xFF) ||
                pBlock[7] != (byte)((pBlock[3] & 0xFF) ^ 0xFF) || pBlock[12] != pBlock[14] || pBlock[13] != pBlock[15]) ||
                pBlock[12] != (byte)((pBlock[13] & 0xFF) ^ 0xFF))
                return false;

            return true;
        }

        /// <summary>
        /// Create value block format
        /// </summary>
        /// <param name="pValue">Data value</param>
        /// <param name="bAddrData">address data</param>
        /// <returns>Data block</returns>
        public virtual byte[] createValueBlock(byte[] pValue, byte bAddrData)
        {
            // Only the first four bytes of pValue are used and any extra bytes are ignored. A null
            // or shorter array gives null instead of a block.
            if (pValue == null || pValue.Length < 4)
                return null;

            // The layout is the value, then its inverse, then the value again, then the address
            // byte, its inverse, the address byte and its inverse. For pValue
            // {0x0F,0x00,0x00,0x00} and bAddrData 0x05 the block is 0F 00 00 00 F0 FF FF FF 0F 00
            // 00 00 05 FA 05 FA, and CheckValueBlockFormat accepts it.
            byte[] block = new byte[16];
            block[0] = pValue[0];
            block[1] = pValue[1];
            block[2] = pValue[2];
            block[3] = pValue[3];
            // ~ inverts the byte widened to an int, and the cast keeps the low 8 bits. For example,
            // 0x0F becomes 0xF0.
            block[4] = (byte)~pValue[0];
            block[5] = (byte)~pValue[1];
            block[6] = (byte)~pValue[2];
            block[7] = (byte)~pValue[3];
            block[8] = pValue[0];
            block[9] = pValue[1];
            block[10] = pValue[2];
            block[11] = pValue[3];
            block[12] = bAddrData;
            // The inverted address byte goes in positions 13 and 15, as the format check requires.
            block[13] = (byte)~bAddrData;
            block[14] = bAddrData;
            block[15] = (byte)~bAddrData;
            return block;
        }

        /// <summary>
        /// Data Conversion value
        /// </summary>
        /// <param name="valueByte">Data bytes to be converted</param>
        /// <returns>Converted value</returns>
        public virtual int getValue(byte[] valueByte)
        {
            int value = 0;

            // A null array or one shorter than four bytes reads as zero, which cannot be told
            // apart from a stored value of zero.
            if (valueByte == null || valueByte.Length < 4)
                return 0;

            // The first byte is the least significant, as in MIFARE value blocks. For example,
            // {0x02,0x01,0x00,0x00} gives 0x00000102, which is 258. {0xFF,0xFF,0xFF,0xFF} gives the
            // int -1, so callers mask the result with 0xFFFFFFFFL to read it as 4294967295.
            value = ((valueByte[3] & 0xFF) << 24 | (valueByte[2] & 0xFF) << 16 | (valueByte[1] & 0xFF) << 8 | (valueByte[0] & 0xFF));

            return value;
        }

        /// <summary>
        /// Data Conversion value
        /// </summary>
        /// <param name="value">Converted value</param>
        /// <returns>Byte Data</returns>
        public virtual byte[] getValueBytes(long value)
        {
            // Only the low 32 bits of value are kept, least significant byte first, matching the
            // order getValue reads. For example, 258 gives {0x02,0x01,0x00,0x00}.
            return new byte[] {
            (byte)value,
            (byte)(value >> 8),
            (byte)(value >> 16),
            (byte)(value >> 24)
        };
        }
    }
}
