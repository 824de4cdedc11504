/*
 * Builds FeliCa commands and sends them through the device manager as asynchronous chains of
 * requestRfmFelicaCmd calls, with each callback written as a nested listener class. A multi-part
 * command opens with PH_EXCHANGE_BUFFER_FIRST. Each later part is sent from the success callback
 * of the part before it, and the closing part carries PH_EXCHANGE_LEAVE_BUFFER_BIT; the reply to
 * that closing part is parsed and handed to the caller. The caller's listener is stored in a
 * per-operation field of the FeliCa instance, and each callback reads that field when it fires.
 * The blocking read and write overloads wrap the asynchronous ones with a semaphore and a timeout.
 */
using System;
using alvitia.DKLog;
using alvitia.nfc.DeviceManager;
using alvitia.nfc.DKException;

namespace alvitia.nfc.Card
{
    /// <summary>
    /// Card subclass whose public asynchronous methods return before the card replies. When input
    /// validation fails, they call the listener at once instead. Results reach the caller through
    /// the listener interfaces declared at the end of the class, or through the blocking read and
    /// write overloads.
    /// </summary>
    public class FeliCa : Card
    {
        /// <summary>
        /// Command codes sent as the first byte of each command. Each response code below equals
        /// its command code plus one, for example 0x06 for read and 0x07 for its response.
        /// </summary>
        public const byte PHAL_FELICA_CMD_REQUEST_RESPONSE = 0x04;

        public const byte PHAL_FELICA_CMD_REQUEST_SERVICE = 0x02;

        public const byte PHAL_FELICA_CMD_READ = 0x06;

        public const byte PHAL_FELICA_CMD_WRITE = 0x08;

        public const byte PHAL_FELICA_RSP_REQUEST_RESPONSE = 0x05;

        public const byte PHAL_FELICA_RSP_REQUEST_SERVICE = 0x03;

        public const byte PHAL_FELICA_RSP_READ = 0x07;

        public const byte PHAL_FELICA_RSP_WRITE = 0x09;

        /// <summary>
        /// Exchange flags passed as the first argument of requestRfmFelicaCmd. PH_EXCHANGE_DEFAULT
        /// is used when the whole command goes out in a single call, as in requestResponse.
        /// </summary>
        public const int PH_EXCHANGE_DEFAULT = 0x0000;
        public const int PH_EXCHANGE_LEAVE_BUFFER_BIT = 0x4000;
        public const int PH_EXCHANGE_BUFFERED_BIT = 0x8000;

        /// <summary>
        /// Combined flags for multi-part commands: FIRST is 0x8000, CONT is 0x8000 | 0x4000 =
        /// 0xC000, and LAST is 0x4000. The chains in this class send one FIRST part, then zero or
        /// more CONT parts, then a part flagged with PH_EXCHANGE_LEAVE_BUFFER_BIT, which has the
        /// same value as LAST.
        /// </summary>
        public const int PH_EXCHANGE_BUFFER_FIRST = PH_EXCHANGE_BUFFERED_BIT;
        public const int PH_EXCHANGE_BUFFER_CONT = (PH_EXCHANGE_BUFFERED_BIT | PH_EXCHANGE_LEAVE_BUFFER_BIT);
        public const int PH_EXCHANGE_BUFFER_LAST = PH_EXCHANGE_LEAVE_BUFFER_BIT;

        /// <summary>
        /// Listener slots, one per operation. Each public asynchronous method overwrites its slot
        /// before sending, and the nested callbacks read the slot only when the reply arrives.
        /// Starting the same operation again before the first one finishes therefore sends the
        /// first reply to the newer listener.
        /// </summary>
        public onReceiveRequestResponseListener mOnReceiveRequestResponseListener = null;
        public onReceiveRequestServiceListener mOnReceiveRequestServiceListener = null;
        public onReceiveReadListener mOnReceiveReadListener = null;
        public onReceiveWriteListener mOnReceiveWriteListener = null;

        public FeliCa(alvitia.nfc.DeviceManager.DeviceManager deviceManager) : base(deviceManager)
        {
        }

        /// <summary>
        /// Forwards the device manager, uid and atr to Card; the listener slots start out null.
        /// </summary>
        public FeliCa(alvitia.nfc.DeviceManager.DeviceManager deviceManager, byte[] uid, byte[] atr) : base(deviceManager, uid, atr)
        {
        }


        /// <summary>
        /// Sends the one-byte request-response command in a single exchange and reports the first
        /// reply byte as the mode. It passes 0 as the second argument, where the other commands
        /// pass their service or block count.
        /// </summary>
        public virtual void requestResponse(onReceiveRequestResponseListener listener)
        {
            mOnReceiveRequestResponseListener = listener;
            byte[] part1 = new byte[] {FeliCa.PHAL_FELICA_CMD_REQUEST_RESPONSE};
            deviceManager.requestRfmFelicaCmd(PH_EXCHANGE_DEFAULT, 0, part1,
                new onReceiveRfmFelicaCmdListenerAnonymousInnerClass(this));
        }

        /// <summary>
        /// Asks the card about bTxNumServices services, each described by two bytes of
        /// pTxServiceList, so 3 services need a 6-byte list. A length mismatch is reported at once
        /// through the listener as (false, 0, null), and nothing is sent.
        /// </summary>
        public virtual void requestService(byte bTxNumServices, byte[] pTxServiceList, onReceiveRequestServiceListener listener)
        {
            mOnReceiveRequestServiceListener = listener;
            if (pTxServiceList.Length != bTxNumServices * 2)
            {
                if (mOnReceiveRequestServiceListener != null)
                    mOnReceiveRequestServiceListener.onReceiveRequestService(false, 0, null);
            }
            else
            {
                // First part: the command code and the service count. The service list itself is
                // sent as the closing part from this part's success callback.
                byte[] part1 = new byte[] {FeliCa.PHAL_FELICA_CMD_REQUEST_SERVICE, bTxNumServices};

                deviceManager.requestRfmFelicaCmd(PH_EXCHANGE_BUFFER_FIRST, bTxNumServices, part1,
                    new onReceiveRfmFelicaCmdListenerAnonymousInnerClass2(this, bTxNumServices,
                        pTxServiceList));
            }
        }

        /// <summary>
        /// Validates the input, then sends a four-part read: [0x06, numServices], the service list,
        /// a single byte holding bTxNumBlocks, and the block list. Each rejection calls the
        /// listener at once with (false, 0, null) and sends nothing.
        /// </summary>
        public virtual void read(byte bNumServices, byte[] pServiceList, byte bTxNumBlocks, byte[] pBlockList, onReceiveReadListener listener)
        {
            mOnReceiveReadListener = listener;
            // Each service takes two bytes, so with bNumServices = 2 the pServiceList must be
            // exactly 4 bytes.
            if (pServiceList.Length != bNumServices * 2)
            {
                if (mOnReceiveReadListener != null)
                    mOnReceiveReadListener.onReceiveRead(false, 0, null);
            }
            else if (bNumServices < 1 || bTxNumBlocks < 1)
            {
                // Zero services or zero blocks is rejected, so any read that gets sent carries at
                // least one of each.
                if (mOnReceiveReadListener != null)
                    mOnReceiveReadListener.onReceiveRead(false, 0, null);
            }
            else if ((pBlockList.Length < bTxNumBlocks * 2) || (pBlockList.Length > bTxNumBlocks * 3))
            {
                // Each block list element takes two or three bytes, so for 4 blocks the list must
                // be 8 to 12 bytes long. Only the total length is checked here, not the size of
                // each element.
                if (mOnReceiveReadListener != null)
                    mOnReceiveReadListener.onReceiveRead(false, 0, null);
            }
            else
            {
                byte[] part3 = new byte[] {PHAL_FELICA_CMD_READ, bNumServices};

                // The callback for this first part keeps the remaining parts and sends them one
                // after another.
                deviceManager.requestRfmFelicaCmd(PH_EXCHANGE_BUFFER_FIRST, bTxNumBlocks, part3,
                    new onReceiveRfmFelicaCmdListenerAnonymousInnerClass4(this, bTxNumBlocks, pServiceList,
                        pBlockList));
            }
        }

        /// <summary>
        /// Callback for the single-exchange request-response command. On success it forwards
        /// returnBytes[0] as the mode; on failure it reports mode 0 without reading returnBytes.
        /// </summary>
        private class onReceiveRfmFelicaCmdListenerAnonymousInnerClass : alvitia.nfc.DeviceManager.DeviceManager.onReceiveRfmFelicaCmdListener
        {
            private readonly FeliCa outerInstance;

            public onReceiveRfmFelicaCmdListenerAnonymousInnerClass(FeliCa outerInstance)
            {
                this.outerInstance = outerInstance;
            }

            public void onReceiveRfmFelicaCmd(bool isSuc, byte[] returnBytes)
            {
                if (outerInstance.mOnReceiveRequestResponseListener != null)
                    outerInstance.mOnReceiveRequestResponseListener.onReceiveRequestResponse(isSuc, isSuc ? returnBytes[0] : (byte)0);
            }
        }

        /// <summary>
        /// Callback for the first request-service part. On success it sends the saved service list
        /// as the closing part; on failure it reports (false, 0, null) and the chain stops there.
        /// </summary>
        private class onReceiveRfmFelicaCmdListenerAnonymousInnerClass2 : alvitia.nfc.DeviceManager.DeviceManager.onReceiveRfmFelicaCmdListener
        {
            private readonly FeliCa outerInstance;
            private byte txNumServicesTemp;
            private byte[] txServiceListTemp;

            public onReceiveRfmFelicaCmdListenerAnonymousInnerClass2(FeliCa outerInstance, byte txNumServicesTemp, byte[] txServiceListTemp)
            {
                this.outerInstance = outerInstance;
                this.txNumServicesTemp = txNumServicesTemp;
                this.txServiceListTemp = txServiceListTemp;
            }

            public void onReceiveRfmFelicaCmd(bool isSuc, byte[] returnBytes)
            {
                if (!isSuc)
                {
                    if (outerInstance.mOnReceiveRequestServiceListener != null)
                        outerInstance.mOnReceiveRequestServiceListener.onReceiveRequestService(false, 0, null);
                }
                else
                {
                    outerInstance.deviceManager.requestRfmFelicaCmd(PH_EXCHANGE_LEAVE_BUFFER_BIT, txNumServicesTemp,
                        txServiceListTemp, new onReceiveRfmFelicaCmdListenerAnonymousInnerClass3(this, isSuc));
                }
            }

            /// <summary>
            /// Parses the request-service reply, which is laid out as a count byte n followed by n
            /// two-byte entries.
            /// </summary>
            private class onReceiveRfmFelicaCmdListenerAnonymousInnerClass3 : alvitia.nfc.DeviceManager.DeviceManager.onReceiveRfmFelicaCmdListener
            {
                private readonly FeliCa.onReceiveRfmFelicaCmdListenerAnonymousInnerClass2 outerInstance;
                private bool isSuc;

                public onReceiveRfmFelicaCmdListenerAnonymousInnerClass3(FeliCa.onReceiveRfmFelicaCmdListenerAnonymousInnerClass2 outerInstance, bool isSuc)
                {
                    this.outerInstance = outerInstance;
                    this.isSuc = isSuc;
                }

                public void onReceiveRfmFelicaCmd(bool isSuc, byte[] returnBytes)
                {
                    // The reply length must be exactly 2n + 1. With n = 2 the reply is 5 bytes,
                    // and a reply of any other length is reported as a failure.
                    if (!isSuc || (returnBytes.Length < 1) || (returnBytes.Length != returnBytes[0] * 2 + 1))
                    {
                        if (outerInstance.outerInstance.mOnReceiveRequestServiceListener != null)
                            outerInstance.outerInstance.mOnReceiveRequestServiceListener.onReceiveRequestService(false, 0, null);
                    }
                    else
                    {
                        if (outerInstance.outerInstance.mOnReceiveRequestServiceListener != null)
                        {
                            // Copies the n entries that follow the count byte, so a 5-byte reply
                            // [2, a, b, c, d] yields [a, b, c, d] with count 2. When no listener
                            // is set, the reply is dropped without being copied.
                            byte[] pRxServiceList = new byte[returnBytes[0] * 2];
                            Array.Copy(returnBytes, 1, pRxServiceList, 0, returnBytes[0] * 2);
                            outerInstance.outerInstance.mOnReceiveRequestServiceListener.onReceiveRequestService(true,
                                returnBytes[0], pRxServiceList);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Callback for the first read part. It keeps the block count, service list and block list
        /// needed by the later parts, and each nested class sends the next part only after the
        /// previous part succeeded.
        /// </summary>
        private class onReceiveRfmFelicaCmdListenerAnonymousInnerClass4 : alvitia.nfc.DeviceManager.DeviceManager.onReceiveRfmFelicaCmdListener
        {
            private readonly FeliCa outerInstance;
            private byte txNumBlocksTemp;
            private byte[] serviceListTemp;
            private byte[] blockListTemp;

            public onReceiveRfmFelicaCmdListenerAnonymousInnerClass4(FeliCa outerInstance, byte txNumBlocksTemp, byte[] serviceListTemp, byte[] blockListTemp)
            {
                this.outerInstance = outerInstance;
                this.txNumBlocksTemp = txNumBlocksTemp;
                this.serviceListTemp = serviceListTemp;
                this.blockListTemp = blockListTemp;
            }

            public void onReceiveRfmFelicaCmd(bool isSuc, byte[] returnBytes)
            {
                if (!isSuc)
                {
                    if (outerInstance.mOnReceiveReadListener != null)
                        outerInstance.mOnReceiveReadListener.onReceiveRead(false, 0, null);
                }
                else
                {
                    // Second part: the service list, sent with BUFFER_CONT because more parts
                    // follow.
                    outerInstance.deviceManager.requestRfmFelicaCmd(PH_EXCHANGE_BUFFER_CONT, txNumBlocksTemp,
                        serviceListTemp, new onReceiveRfmFelicaCmdListenerAnonymousInnerClass5(this, isSuc));
                }
            }

            /// <summary>
            /// Callback for the service-list part; a failure here ends the read with (false, 0,
            /// null).
            /// </summary>
            private class onReceiveRfmFelicaCmdListenerAnonymousInnerClass5 : alvitia.nfc.DeviceManager.DeviceManager.onReceiveRfmFelicaCmdListener
            {
                private readonly FeliCa.onReceiveRfmFelicaCmdListenerAnonymousInnerClass4 outerInstance;
                private bool isSuc;

                public onReceiveRfmFelicaCmdListenerAnonymousInnerClass5(FeliCa.onReceiveRfmFelicaCmdListenerAnonymousInnerClass4 outerInstance, bool isSuc)
                {
                    this.outerInstance = outerInstance;
                    this.isSuc = isSuc;
                }

                public void onReceiveRfmFelicaCmd(bool isSuc, byte[] returnBytes)
                {
                    if (!isSuc)
                    {
                        if (outerInstance.outerInstance.mOnReceiveReadListener != null)
                            outerInstance.outerInstance.mOnReceiveReadListener.onReceiveRead(false, 0, null);
                    }
                    else
                    {
                        // Third part: a one-byte array holding the block count, which is also
                        // passed as the count argument.
                        outerInstance.outerInstance.deviceManager.requestRfmFelicaCmd(PH_EXCHANGE_BUFFER_CONT,
                            outerInstance.txNumBlocksTemp, new byte[] {outerInstance.txNumBlocksTemp},
                            new onReceiveRfmFelicaCmdListenerAnonymousInnerClass6(this, isSuc));
                    }

                }

                /// <summary>
                /// Callback for the block-count part; on success it sends the block list as the
                /// closing part.
                /// </summary>
                private class onReceiveRfmFelicaCmdListenerAnonymousInnerClass6 : alvitia.nfc.DeviceManager.DeviceManager.onReceiveRfmFelicaCmdListener
                {
                    private readonly FeliCa.onReceiveRfmFelicaCmdListenerAnonymousInnerClass4.onReceiveRfmFelicaCmdListenerAnonymousInnerClass5 outerInstance;
                    private bool isSuc;

                    public onReceiveRfmFelicaCmdListenerAnonymousInnerClass6(FeliCa.onReceiveRfmFelicaCmdListenerAnonymousInnerClass4.onReceiveRfmFelicaCmdListenerAnonymousInnerClass5 outerInstance, bool isSuc)
                    {
                        this.outerInstance = outerInstance;
                        this.isSuc = isSuc;
                    }

                    public void onReceiveRfmFelicaCmd(bool isSuc, byte[] returnBytes)
                    {
                        if (!isSuc)
                        {
                            if (outerInstance.outerInstance.outerInstance.mOnReceiveReadListener != null)
                                outerInstance.outerInstance.outerInstance.mOnReceiveReadListener.onReceiveRead(false, 0,
                                    null);
                        }
                        else
                        {
                            // Closing part, flagged with PH_EXCHANGE_LEAVE_BUFFER_BIT; its reply
                            // is the one parsed for block data.
                            outerInstance.outerInstance.outerInstance.deviceManager.requestRfmFelicaCmd(
                                PH_EXCHANGE_LEAVE_BUFFER_BIT, outerInstance.outerInstance.txNumBlocksTemp,
                                outerInstance.outerInstance.blockListTemp,
                                new onReceiveRfmFelicaCmdListenerAnonymousInnerClass7(this, isSuc));
                        }
                    }

                    /// <summary>
                    /// Parses the read reply. Byte 0 must be 0, byte 2 gives the number of returned
                    /// blocks, and the block data starts at byte 3 with 16 bytes per block.
                    /// </summary>
                    private class onReceiveRfmFelicaCmdListenerAnonymousInnerClass7 : alvitia.nfc.DeviceManager.DeviceManager.onReceiveRfmFelicaCmdListener
                    {
                        private readonly FeliCa.onReceiveRfmFelicaCmdListenerAnonymousInnerClass4.onReceiveRfmFelicaCmdListenerAnonymousInnerClass5.onReceiveRfmFelicaCmdListenerAnonymousInnerClass6 outerInstance;
                        private bool isSuc;

                        public onReceiveRfmFelicaCmdListenerAnonymousInnerClass7(FeliCa.onReceiveRfmFelicaCmdListenerAnonymousInnerClass4.onReceiveRfmFelicaCmdListenerAnonymousInnerClass5.onReceiveRfmFelicaCmdListenerAnonymousInnerClass6 outerInstance, bool isSuc)
                        {
                            this.outerInstance = outerInstance;
                            this.isSuc = isSuc;
                        }

                        public void onReceiveRfmFelicaCmd(bool isSuc, byte[] returnBytes)
                        {
                            // The length must equal 3 + 16 × count, so two blocks need 3 + 32 = 35
                            // bytes. A nonzero byte 0 or a reply of any other length is reported
                            // as (false, 0, null).
                            if (!isSuc || (returnBytes.Length < 2) || (returnBytes[0] != 0) ||(returnBytes.Length != 3 + 16 * returnBytes[2]))
                            {
                                if (outerInstance.outerInstance.outerInstance.outerInstance.mOnReceiveReadListener != null)
                                    outerInstance.outerInstance.outerInstance.outerInstance.mOnReceiveReadListener.onReceiveRead(
                                        false, 0, null);
                            }
                            else
                            {
                                if (outerInstance.outerInstance.outerInstance.outerInstance.mOnReceiveReadListener != null)
                                {
                                    // Drops the three header bytes, so the 35-byte example yields
                                    // 32 bytes of block data reported with count 2.
                                    byte[] pBlockData = new byte[16 * returnBytes[2]];
                                    Array.Copy(returnBytes, 3, pBlockData, 0, 16 * returnBytes[2]);
                                    outerInstance.outerInstance.outerInstance.outerInstance.mOnReceiveReadListener.onReceiveRead(isSuc,
                                        returnBytes[2], pBlockData);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Blocking form of read: it starts the asynchronous read and waits up to
        /// CAR_NO_RESPONSE_TIME_MS for its listener. It returns the block data on success. It
        /// throws CardNoResponseException with CAR_NO_RESPONSE on a timeout or a failed wait, and
        /// with CAR_RUN_CMD_FAIL when the read reports failure, including input rejected by
        /// validation.
        /// </summary>
        public virtual byte[] read(byte bNumServices, byte[] pServiceList, byte bTxNumBlocks, byte[] pBlockList)
        {
            // One-element arrays act as shared cells that the listener writes into, because the
            // listener object cannot assign this method's locals. The placeholder byte array is
            // replaced by null on the next line and later by the listener's result.
            byte[][] returnBytes = new byte[][] {new byte[1]};
            bool[] isCmdRunSucFlag = new bool[1];
            // The semaphore starts at 0 with a maximum of 1, so WaitOne blocks until the listener
            // releases it. If validation fails, the listener runs and releases before WaitOne is
            // reached, and the wait then returns at once.
            System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);
            returnBytes[0] = null;
            read(bNumServices, pServiceList, bTxNumBlocks, pBlockList, new onReceiveReadListenerAnonymousInnerClass(this, returnBytes, isCmdRunSucFlag, semaphore));

            bool Rel;
            try
            {
                Rel = semaphore.WaitOne(CAR_NO_RESPONSE_TIME_MS);
            }
            catch (Exception e)
            {
                // Any exception thrown during the wait is logged and turned into the same
                // no-response exception as a timeout.
                alvitia.DKLog.Log.e(e.StackTrace);
                throw new CardNoResponseException(CAR_NO_RESPONSE);
            }

            // False means the timeout passed with no callback. The listener may still run later
            // and write into the cells, but nothing reads them after this point.
            if (!Rel)
                throw new CardNoResponseException(CAR_NO_RESPONSE);

            if (!isCmdRunSucFlag[0])
                throw new CardNoResponseException(CAR_RUN_CMD_FAIL);

            return returnBytes[0];
        }

        /// <summary>
        /// Listener for the blocking read. It stores the block data and the success flag in the
        /// shared cells, setting the data to null on failure, and then releases the semaphore.
        /// </summary>
        private class onReceiveReadListenerAnonymousInnerClass : onReceiveReadListener
        {
            private readonly FeliCa outerInstance;
            private byte[][] returnBytes;
            private bool[] isCmdRunSucFlag;
            private System.Threading.Semaphore semaphore;

            public onReceiveReadListenerAnonymousInnerClass(FeliCa outerInstance, byte[][] returnBytes, bool[] isCmdRunSucFlag, System.Threading.Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.returnBytes = returnBytes;
                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }

            public void onReceiveRead(bool isSuc, byte pRxNumBlocks, byte[] pBlockData)
            {
                if (isSuc)
                {
                    returnBytes[0] = pBlockData;
                    isCmdRunSucFlag[0] = isSuc;
                }
                else
                {
                    returnBytes[0] = null;
                    isCmdRunSucFlag[0] = isSuc;
                }
                // The release comes after both cells are written, so the waiting thread sees
                // complete results once WaitOne returns.
                semaphore.Release();
            }
        }

        /// <summary>
        /// Validates the input, then sends a five-part write: [0x08, numServices], the service
        /// list, a one-byte block count, the block list, and the block data. Rejected input calls
        /// the listener at once with (false, null) and returns before anything is sent.
        /// </summary>
        public virtual void write(byte bNumServices, byte[] pServiceList, byte bNumBlocks, byte[] pBlockList,
            byte[] pBlockData, onReceiveWriteListener listener)
        {
            mOnReceiveWriteListener = listener;

            // Zero services or zero blocks is rejected.
            if (bNumServices < 1 || bNumBlocks < 1)
            {
                if (mOnReceiveWriteListener != null)
                    mOnReceiveWriteListener.onReceiveWrite(false, null);
                return;
            }

            // Same bounds as read: two to three bytes per block element, so 3 blocks allow a list
            // of 6 to 9 bytes.
            if ((pBlockList.Length < bNumBlocks * 2) || (pBlockList.Length > bNumBlocks * 3))
            {
                if (mOnReceiveWriteListener != null)
                    mOnReceiveWriteListener.onReceiveWrite(false, null);
                return;
            }

            byte[] part3 = new byte[] {PHAL_FELICA_CMD_WRITE, bNumServices};

            // Each nested callback sends the next part only on success. A failed part reports
            // false together with that part's reply bytes.
            deviceManager.requestRfmFelicaCmd(PH_EXCHANGE_BUFFER_FIRST, bNumBlocks, part3,
                new onReceiveRfmFelicaCmdListenerAnonymousInnerClass8(this, bNumBlocks, pServiceList, pBlockList,
                    pBlockData));
        }

        /// <summary>
        /// Callback for the first write part; it holds the data for the remaining four parts.
        /// </summary>
        private class onReceiveRfmFelicaCmdListenerAnonymousInnerClass8 : alvitia.nfc.DeviceManager.DeviceManager.onReceiveRfmFelicaCmdListener
        {
            private readonly FeliCa outerInstance;
            private byte numBlocksTemp;
            private byte[] serviceListTemp;
            private byte[] blockListTemp;
            private byte[] blockDataTemp;

            public onReceiveRfmFelicaCmdListenerAnonymousInnerClass8(FeliCa outerInstance, byte numBlocksTemp, byte[] serviceListTemp, byte[] blockListTemp, byte[] blockDataTemp)
            {
                this.outerInstance = outerInstance;
                this.numBlocksTemp = numBlocksTemp;
                this.serviceListTemp = serviceListTemp;
                this.blockListTemp = blockListTemp;
                this.blockDataTemp = blockDataTemp;
            }

            public void onReceiveRfmFelicaCmd(bool isSuc, byte[] returnBytes)
            {
                if (!isSuc)
                {
                    if (outerInstance.mOnReceiveWriteListener != null)
                        outerInstance.mOnReceiveWriteListener.onReceiveWrite(false, returnBytes);
                }
                else
                {
                    // Second part: the service list.
                    outerInstance.deviceManager.requestRfmFelicaCmd(PH_EXCHANGE_BUFFER_CONT, numBlocksTemp,
                        serviceListTemp, new onReceiveRfmFelicaCmdListenerAnonymousInnerClass9(this, isSuc));
                }
            }

            private class onReceiveRfmFelicaCmdListenerAnonymousInnerClass9 : alvitia.nfc.DeviceManager.DeviceManager.onReceiveRfmFelicaCmdListener
            {
                private readonly FeliCa.onReceiveRfmFelicaCmdListenerAnonymousInnerClass8 outerInstance;
                private bool isSuc;

                public onReceiveRfmFelicaCmdListenerAnonymousInnerClass9(FeliCa.onReceiveRfmFelicaCmdListenerAnonymousInnerClass8 outerInstance, bool isSuc)
                {
                    this.outerInstance = outerInstance;
                    this.isSuc = isSuc;
                }

                public void onReceiveRfmFelicaCmd(bool isSuc, byte[] returnBytes)
                {
                    if (!isSuc)
                    {
                        if (outerInstance.outerInstance.mOnReceiveWriteListener != null)
                            outerInstance.outerInstance.mOnReceiveWriteListener.onReceiveWrite(false, returnBytes);
                    }
                    else
                    {
                        // Third part: the block count as a single byte.
                        outerInstance.outerInstance.deviceManager.requestRfmFelicaCmd(PH_EXCHANGE_BUFFER_CONT,
                            outerInstance.numBlocksTemp, new byte[] {outerInstance.numBlocksTemp},
                            new onReceiveRfmFelicaCmdListenerAnonymousInnerClass10(this, isSuc));
                    }
                }

                private class onReceiveRfmFelicaCmdListenerAnonymousInnerClass10 : alvitia.nfc.DeviceManager.DeviceManager.onReceiveRfmFelicaCmdListener
                {
                    private readonly FeliCa.onReceiveRfmFelicaCmdListenerAnonymousInnerClass8.onReceiveRfmFelicaCmdListenerAnonymousInnerClass9 outerInstance;
                    private bool isSuc;

                    public onReceiveRfmFelicaCmdListenerAnonymousInnerClass10(FeliCa.onReceiveRfmFelicaCmdListenerAnonymousInnerClass8.onReceiveRfmFelicaCmdListenerAnonymousInnerClass9 outerInstance, bool isSuc)
                    {
                        this.outerInstance = outerInstance;
                        this.isSuc = isSuc;
                    }

                    public void onReceiveRfmFelicaCmd(bool isSuc, byte[] returnBytes)
                    {
                        if (!isSuc)
                        {
                            if (outerInstance.outerInstance.outerInstance.mOnReceiveWriteListener != null)
                                outerInstance.outerInstance.outerInstance.mOnReceiveWriteListener.onReceiveWrite(false,
                                    returnBytes);
                        }
                        else
                        {
                            // Fourth part: the block list, still flagged BUFFER_CONT because the
                            // block data follows.
                            outerInstance.outerInstance.outerInstance.deviceManager.requestRfmFelicaCmd(
                                PH_EXCHANGE_BUFFER_CONT, outerInstance.outerInstance.numBlocksTemp,
                                outerInstance.outerInstance.blockListTemp,
                                new onReceiveRfmFelicaCmdListenerAnonymousInnerClass11(this, isSuc));
                        }
                    }

                    private class onReceiveRfmFelicaCmdListenerAnonymousInnerClass11 : alvitia.nfc.DeviceManager.DeviceManager.onReceiveRfmFelicaCmdListener
                    {
                        private readonly FeliCa.onReceiveRfmFelicaCmdListenerAnonymousInnerClass8.onReceiveRfmFelicaCmdListenerAnonymousInnerClass9.onReceiveRfmFelicaCmdListenerAnonymousInnerClass10 outerInstance;
                        private bool isSuc;

                        public onReceiveRfmFelicaCmdListenerAnonymousInnerClass11(FeliCa.onReceiveRfmFelicaCmdListenerAnonymousInnerClass8.onReceiveRfmFelicaCmdListenerAnonymousInnerClass9.onReceiveRfmFelicaCmdListenerAnonymousInnerClass10 outerInstance, bool isSuc)
                        {
                            this.outerInstance = outerInstance;
                            this.isSuc = isSuc;
                        }

                        public void onReceiveRfmFelicaCmd(bool isSuc, byte[] returnBytes)
                        {
                            if (!isSuc)
                            {
                                if (outerInstance.outerInstance.outerInstance.outerInstance.mOnReceiveWriteListener != null)
                                    outerInstance.outerInstance.outerInstance.outerInstance.mOnReceiveWriteListener.onReceiveWrite(
                                        false, returnBytes);
                            }
                            else
                            {
                                // Closing part: the block data, flagged with
                                // PH_EXCHANGE_LEAVE_BUFFER_BIT; its reply decides the result of
                                // the write.
                                outerInstance.outerInstance.outerInstance.outerInstance.deviceManager.requestRfmFelicaCmd(
                                    PH_EXCHANGE_LEAVE_BUFFER_BIT, outerInstance.outerInstance.outerInstance.numBlocksTemp,
                                    outerInstance.outerInstance.outerInstance.blockDataTemp,
                                    new onReceiveRfmFelicaCmdListenerAnonymousInnerClass12(this, isSuc));
                            }
                        }

                        private class onReceiveRfmFelicaCmdListenerAnonymousInnerClass12 : alvitia.nfc.DeviceManager.DeviceManager.onReceiveRfmFelicaCmdListener
                        {
                            private readonly FeliCa.onReceiveRfmFelicaCmdListenerAnonymousInnerClass8.onReceiveRfmFelicaCmdListenerAnonymousInnerClass9.onReceiveRfmFelicaCmdListenerAnonymousInnerClass10.onReceiveRfmFelicaCmdListenerAnonymousInnerClass11 outerInstance;
                            private bool isSuc;

                            public onReceiveRfmFelicaCmdListenerAnonymousInnerClass12(FeliCa.onReceiveRfmFelicaCmdListenerAnonymousInnerClass8.onReceiveRfmFelicaCmdListenerAnonymousInnerClass9.onReceiveRfmFelicaCmdListenerAnonymousInnerClass10.onReceiveRfmFelicaCmdListenerAnonymousInnerClass11 outerInstance, bool isSuc)
                            {
                                this.outerInstance = outerInstance;
                                this.isSuc = isSuc;
                            }

                            public void onReceiveRfmFelicaCmd(bool isSuc, byte[] returnBytes)
                            {
                                // Success needs at least two reply bytes with byte 0 equal to 0.
                                // The raw reply is passed to the listener in both cases, so the
                                // caller can inspect the remaining bytes itself.
                                if (!isSuc || (returnBytes.Length < 2) || (returnBytes[0] != 0x00))
                                {
                                    if (outerInstance.outerInstance.outerInstance.outerInstance.outerInstance.mOnReceiveWriteListener != null)
                                        outerInstance.outerInstance.outerInstance.outerInstance.outerInstance.mOnReceiveWriteListener.onReceiveWrite(
                                            false, returnBytes);
                                }
                                else
                                {
                                    if (outerInstance.outerInstance.outerInstance.outerInstance.outerInstance.mOnReceiveWriteListener != null)
                                        outerInstance.outerInstance.outerInstance.outerInstance.outerInstance.mOnReceiveWriteListener.onReceiveWrite(
                                            true, returnBytes);
                                }

                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Blocking form of write. It waits up to CAR_NO_RESPONSE_TIME_MS and throws
        /// CardNoResponseException with CAR_NO_RESPONSE on timeout. Unlike the blocking read, it
        /// reports a failed command by returning false rather than throwing.
        /// </summary>
        public virtual bool write(byte bNumServices, byte[] pServiceList, byte bNumBlocks, byte[] pBlockList,
            byte[] pBlockData)
        {
            // Single-element cell that the listener sets; the reply bytes are not kept.
            bool[] isCmdRunSucFlag = new bool[1];
            // As in the blocking read, a validation failure releases the semaphore before WaitOne
            // runs, so the call returns false without waiting.
            System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);
            write(bNumServices, pServiceList, bNumBlocks, pBlockList, pBlockData,
                new onReceiveWriteListenerAnonymousInnerClass(this, isCmdRunSucFlag, semaphore));

            bool Rel;

            try
            {
                Rel = semaphore.WaitOne(CAR_NO_RESPONSE_TIME_MS);
            }
            catch (Exception e)
            {
                // Handled as in the blocking read: logged, then raised as no response.
                alvitia.DKLog.Log.e(e.StackTrace);
                throw new CardNoResponseException(CAR_NO_RESPONSE);
            }

            if (!Rel)
                throw new CardNoResponseException(CAR_NO_RESPONSE);

            return isCmdRunSucFlag[0];
        }

        /// <summary>
        /// Listener for the blocking write: it records only the success flag and releases the
        /// semaphore after setting it.
        /// </summary>
        private class onReceiveWriteListenerAnonymousInnerClass : onReceiveWriteListener
        {
            private readonly FeliCa outerInstance;
            private bool[] isCmdRunSucFlag;
            private System.Threading.Semaphore semaphore;

            public onReceiveWriteListenerAnonymousInnerClass(FeliCa outerInstance, bool[] isCmdRunSucFlag, System.Threading.Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }

            public void onReceiveWrite(bool isCmdRunSuc, byte[] returnBytes)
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
        /// Callback of requestResponse. mode is the first reply byte on success and 0 on failure.
        /// </summary>
        public interface onReceiveRequestResponseListener
        {
            void onReceiveRequestResponse(bool isSuc, byte mode);
        }


        //The callback of requestService
        public interface onReceiveRequestServiceListener
        {
            /// <param name="isSuc">
            ///            whether run cmd success </param>
            /// <param name="pRxNumServices">
            ///            the number of services </param>
            /// <param name="pRxServiceList">
            ///            the list of services </param>
            void onReceiveRequestService(bool isSuc, byte pRxNumServices, byte[] pRxServiceList);
        }

        //The callback of read
        public interface onReceiveReadListener
        {
            /// <param name="isSuc">
            ///            whether run cmd success </param>
            /// <param name="pRxNumBlocks">
            ///            the number of block data </param>
            /// <param name="pBlockData">
            ///            block data list </param>
            void onReceiveRead(bool isSuc, byte pRxNumBlocks, byte[] pBlockData);
        }

        //The callback of write
        public interface onReceiveWriteListener
        {
            /// <param name="isSuc">
            ///            whether run cmd success </param>
            void onReceiveWrite(bool isSuc, byte[] returnBytes);
        }
    }
}
