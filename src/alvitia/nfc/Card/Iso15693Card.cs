/*
 * Drives ISO15693 operations on a card by forwarding each request to the device manager: read one
 * or several blocks, write one or several blocks, lock a block, or send raw command bytes. Each
 * asynchronous method stores the caller's listener in a public field for that operation and
 * registers a private adapter that forwards the reply to that field when it arrives; the two read
 * adapters also trim the reply first. Each synchronous overload calls its asynchronous twin with a
 * second adapter that writes the outcome into one-element arrays and releases a semaphore. The
 * caller blocks on that semaphore with a timeout and turns silence into CardNoResponseException.
 */
using System;
using alvitia.DKLog;
using alvitia.nfc.DKException;

namespace alvitia.nfc.Card
{

    /// <summary>
    /// ISO15693 协议通用型卡片类
    /// </summary>
    public class Iso15693Card : Card
    {

        /// <summary>
        /// There is one stored listener per operation. Each adapter reads its field when the reply
        /// arrives, so the reply goes to the listener held at that moment and is dropped when the
        /// field is null. The synchronous overloads overwrite these fields with their own adapters.
        /// </summary>
        public Iso15693Card.onReceiveReadListener mOnReceiveReadListener;
        public Iso15693Card.onReceiveReadMultipleListener mOnReceiveReadMultipleListener;
        public Iso15693Card.onReceiveWriteListener mOnReceiveWriteListener;
        public Iso15693Card.onReceiveLockBlockListener mOnReceiveLockBlockListener;
        public Iso15693Card.onReceiveCmdListener mOnReceiveCmdListener;
        public Iso15693Card.onReceiveWriteMultipleListener mOnReceiveWriteMultipleListener;

        public Iso15693Card(DeviceManager.DeviceManager deviceManager) : base(deviceManager)
        {

        }

        public Iso15693Card(DeviceManager.DeviceManager deviceManager, byte[] uid, byte[] atr) : base(deviceManager, uid, atr)
        {

        }

        /// <summary>
        /// returnData is the device manager's reply for a raw command, passed through without
        /// trimming.
        /// </summary>
        public interface onReceiveCmdListener
        {
            void onReceiveCmd(bool isSuc, byte[] returnData);
        }

        /// <summary>
        /// isSuc is the device manager's flag, forwarded unchanged.
        /// </summary>
        public interface onReceiveLockBlockListener
        {
            void onReceiveLockBlock(bool isSuc);
        }

        /// <summary>
        /// On a long enough reply, returnBytes holds four bytes cut from it; a reply shorter than
        /// five bytes arrives untrimmed, with isSuc false.
        /// </summary>
        public interface onReceiveReadListener
        {
            void onReceiveRead(bool isSuc, byte[] returnBytes);
        }

        /// <summary>
        /// returnData is the reply without its first byte when it is long enough; otherwise it is
        /// the untrimmed reply, possibly null, with isSuc false.
        /// </summary>
        public interface onReceiveReadMultipleListener
        {
            void onReceiveReadMultiple(bool isSuc, byte[] returnData);
        }

        /// <summary>
        /// isSuc is the device manager's flag for a single-block write, forwarded unchanged.
        /// </summary>
        public interface onReceiveWriteListener
        {
            void onReceiveWrite(bool isSuc);
        }

        /// <summary>
        /// isSuc is the device manager's flag for a multi-block write, forwarded unchanged.
        /// </summary>
        public interface onReceiveWriteMultipleListener
        {
            void onReceiveWriteMultiple(bool isSuc);
        }

        /// <summary>
        /// 读数据块
        /// </summary>
        /// <param name="addr"> 数据块地址 </param>
        /// <param name="l">    读数据块完毕时的回调监听器 </param>
        public virtual void read(byte addr, Iso15693Card.onReceiveReadListener l)
        {
            mOnReceiveReadListener = l;

            // uid is the card identity held by the base class. It is sent with every block
            // operation here, while cmd sends only the bytes it is given.
            deviceManager.requestRfmIso15693ReadSingleBlock(uid, addr, new onReceiveRfIso15693ReadSingleBlockListenerAnonymousInnerClass(this));

        }

        private class onReceiveRfIso15693ReadSingleBlockListenerAnonymousInnerClass : DeviceManager.DeviceManager.onReceiveRfIso15693ReadSingleBlockListener
        {
            private readonly Iso15693Card outerInstance;

            public onReceiveRfIso15693ReadSingleBlockListenerAnonymousInnerClass(Iso15693Card outerInstance)
            {
                this.outerInstance = outerInstance;
            }

            public void onReceiveRfIso15693ReadSingleBlock(bool isSuc, byte[] returnData)
            {
                // A reply shorter than five bytes is reported as failure with the raw bytes,
                // whatever flag the device manager gave. This check reads Length, so it needs a
                // non-null reply.
                if (returnData.Length < 5)
                {
                    if (outerInstance.mOnReceiveReadListener != null)
                    {
                        outerInstance.mOnReceiveReadListener.onReceiveRead(false, returnData);
                    }
                    return;
                }
                if (outerInstance.mOnReceiveReadListener != null)
                {
                    // Skips the first byte and keeps the next four: a 5-byte reply
                    // [r0,r1,r2,r3,r4] becomes [r1,r2,r3,r4]. Bytes after the fifth are dropped,
                    // and isSuc is passed on as given.
                    byte[] res = new byte[4];
                    System.Array.Copy(returnData, 1, res, 0, 4);
                    outerInstance.mOnReceiveReadListener.onReceiveRead(isSuc, res);
                }
            }
        }



        /// <summary>
        /// 读多个数据块
        /// </summary>
        /// <param name="addr"> 第一个数据块的数据块地址 </param>
        /// <param name="number"> 数据块总数量 </param>
        /// <param name="l"> 读多个数据块完毕时的回调监听器 </param>
        public virtual void ReadMultiple(byte addr, byte number, Iso15693Card.onReceiveReadMultipleListener l)
        {
            mOnReceiveReadMultipleListener = l;
            // The reply is trimmed by the multi-block read adapter at the end of this class before
            // it reaches the listener.
            deviceManager.requestRfmIso15693ReadMultipleBlock(uid, addr, number, new onRecevieRfIso15693ReadMultipleBlockListenerAnonymousInnerClass(this));

        }





        /// <summary>
        /// 往数据块中写数据
        /// </summary>
        /// <param name="addr"> 数据块地址 </param>
        /// <param name="writeData"> 数据 </param>
        /// <param name="l"> 往数据块中写数据完毕时的回调监听器 </param>
        public virtual void write(byte addr, byte[] writeData, Iso15693Card.onReceiveWriteListener l)
        {
            mOnReceiveWriteListener = l;
            // writeData goes to the device manager as given; its length is not checked here.
            deviceManager.requestRfmIso15693WriteSingleBlock(uid, addr, writeData, new onReceiveRfIso15693WriteSingleBlockListenerAnonymousInnerClass(this));

        }

        private class onReceiveRfIso15693WriteSingleBlockListenerAnonymousInnerClass : DeviceManager.DeviceManager.onReceiveRfIso15693WriteSingleBlockListener
        {
            private readonly Iso15693Card outerInstance;

            public onReceiveRfIso15693WriteSingleBlockListenerAnonymousInnerClass(Iso15693Card outerInstance)
            {
                this.outerInstance = outerInstance;
            }

            public void onReceiveRfIso15693WriteSingleBlock(bool isSuc)
            {
                // Forwards only the success flag, since a write reply carries no data to the
                // listener.
                if (outerInstance.mOnReceiveWriteListener != null)
                {
                    outerInstance.mOnReceiveWriteListener.onReceiveWrite(isSuc);
                }
            }
        }




        /// <summary>
        /// 往数据块中写多个数据
        /// </summary>
        /// <param name="addr"> 第一个数据块的块地址 </param>
        /// <param name="number"> 需要写入的数据块的总数量 </param>
        /// <param name="writeData"> 写入的数据 </param>
        /// <param name="l"> 往数据块中写多个数据完毕时的回调监听器 </param>
        public virtual void writeMultiple(byte addr, byte number, byte[] writeData, Iso15693Card.onReceiveWriteMultipleListener l)
        {
            mOnReceiveWriteMultipleListener = l;
            // number and writeData go to the device manager as given; nothing here checks that
            // writeData fits number blocks.
            deviceManager.requestRfmIso15693WriteMultipleBlock(uid, addr, number, writeData, new onReceiveRfIso15693WriteMultipleBlockListenerAnonymousInnerClass(this));

        }

        private class onReceiveRfIso15693WriteMultipleBlockListenerAnonymousInnerClass : DeviceManager.DeviceManager.onReceiveRfIso15693WriteMultipleBlockListener
        {
            private readonly Iso15693Card outerInstance;

            public onReceiveRfIso15693WriteMultipleBlockListenerAnonymousInnerClass(Iso15693Card outerInstance)
            {
                this.outerInstance = outerInstance;
            }

            public void onReceiveRfIso15693WriteMultipleBlock(bool isSuc)
            {
                // Forwards only the success flag to whichever listener is stored when the reply
                // arrives.
                if (outerInstance.mOnReceiveWriteMultipleListener != null)
                {
                    outerInstance.mOnReceiveWriteMultipleListener.onReceiveWriteMultiple(isSuc);
                }
            }
        }




        /// <summary>
        /// 锁定数据块
        /// </summary>
        /// <param name="addr"> 数据块的数据块地址 </param>
        /// <param name="l"> 当锁定数据块完毕时的回调监听器 </param>
        public virtual void lockBlock(byte addr, Iso15693Card.onReceiveLockBlockListener l)
        {
            mOnReceiveLockBlockListener = l;
            // Returns at once; the outcome reaches the stored listener through the adapter below.
            deviceManager.requestRfmIso15693LockBlock(uid, addr, new onReceiveRfIso15693LockBlockListenerAnonymousInnerClass(this));

        }

        private class onReceiveRfIso15693LockBlockListenerAnonymousInnerClass : DeviceManager.DeviceManager.onReceiveRfIso15693LockBlockListener
        {
            private readonly Iso15693Card outerInstance;

            public onReceiveRfIso15693LockBlockListenerAnonymousInnerClass(Iso15693Card outerInstance)
            {
                this.outerInstance = outerInstance;
            }

            public void onReceiveRfIso15693LockBlock(bool isSuc)
            {
                // Forwards the lock outcome; with no stored listener the reply is dropped.
                if (outerInstance.mOnReceiveLockBlockListener != null)
                {
                    outerInstance.mOnReceiveLockBlockListener.onReceiveLockBlock(isSuc);
                }
            }
        }

        /// <summary>
        /// Blocking form of lockBlock. A failure reply is returned as false, and only a timeout or
        /// an exception while waiting throws.
        /// </summary>
        public virtual bool lockBlock(byte addr)
        {
            bool[] isCmdRunSucFlag = new bool[1];
            System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);
            // Routes through the asynchronous overload, which replaces mOnReceiveLockBlockListener
            // with this adapter.
            lockBlock(addr, new onReceiveLockBlockListenerAnonymousInnerClass(this, isCmdRunSucFlag, semaphore));
            bool ret;
            try
            {
                // WaitOne returns false if the callback has not released the semaphore within
                // CAR_NO_RESPONSE_TIME_MS milliseconds.
                ret = semaphore.WaitOne(CAR_NO_RESPONSE_TIME_MS);
            }
            catch (Exception e)
            {
                Log.e(e.StackTrace);
                throw new CardNoResponseException(CAR_NO_RESPONSE);
            }
            if (!ret)
            {
                throw new CardNoResponseException(CAR_NO_RESPONSE);
            }
            // The flag written by the callback before Release is the method's result.
            return isCmdRunSucFlag[0];
        }

        private class onReceiveLockBlockListenerAnonymousInnerClass : Iso15693Card.onReceiveLockBlockListener
        {
            private readonly Iso15693Card outerInstance;

            private bool[] isCmdRunSucFlag;
            private System.Threading.Semaphore semaphore;
            public onReceiveLockBlockListenerAnonymousInnerClass(Iso15693Card outerInstance, bool[] isCmdRunSucFlag, System.Threading.Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }

            public void onReceiveLockBlock(bool isCmdRunSuc)
            {
                if (isCmdRunSuc)
                {
                    isCmdRunSucFlag[0] = true;
                }
                else
                {
                    isCmdRunSucFlag[0] = false;
                }

                // Release comes after the flag is set, so the waiting thread reads the final
                // value.
                semaphore.Release();
            }
        }



        /// <summary>
        /// 设备向卡片发送ISO15693指令
        /// </summary>
        /// <param name="cmdBytes"> 设备向卡片发送的ISO15693指令                                      消息体，需要按照ISO15693规定发送正确的指令 </param>
        /// <param name="l"> 指令执行完毕时的回调监听器 </param>
        public virtual void cmd(byte[] cmdBytes, Iso15693Card.onReceiveCmdListener l)
        {
            mOnReceiveCmdListener = l;
            // Only the raw bytes are sent, with no uid added. The caller has to build a complete
            // ISO15693 request, and the reply comes back untrimmed.
            deviceManager.requestRfmIso15693CmdBytes(cmdBytes, new onReceiveRfIso15693CmdListenerAnonymousInnerClass(this));

        }

        private class onReceiveRfIso15693CmdListenerAnonymousInnerClass : DeviceManager.DeviceManager.onReceiveRfIso15693CmdListener
        {
            private readonly Iso15693Card outerInstance;

            public onReceiveRfIso15693CmdListenerAnonymousInnerClass(Iso15693Card outerInstance)
            {
                this.outerInstance = outerInstance;
            }

            public void onReceiveRfIso15693Cmd(bool isSuc, byte[] returnData)
            {
                // Passes flag and reply through unchanged to the stored listener.
                if (outerInstance.mOnReceiveCmdListener != null)
                {
                    outerInstance.mOnReceiveCmdListener.onReceiveCmd(isSuc, returnData);
                }
            }
        }




        /// <summary>
        /// 读数据块
        /// </summary>
        /// <param name="addr"> 数据块地址 </param>
        /// <returns> 数据块地址处存储的数据，如果执行失败将抛出CardException异常。 </returns>
        public virtual byte[] read(byte addr)
        {
            // One-element arrays let the adapter write results that this method reads after the
            // wait.
            byte[][] bytes = new byte[][] { new byte[1] { 0 } };
            bool[] isCmdRunSucFlag = new bool[1];
            System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);
            // Cleared before the request so that the returned value can only come from the
            // callback.
            bytes[0] = null;
            // The four block bytes reach this adapter already trimmed by the single-block adapter.
            // Routing through read replaces mOnReceiveReadListener with this adapter.
            read(addr, new onReceiveReadListenerAnonymousInnerClass(this, bytes, isCmdRunSucFlag, semaphore));

            bool ret;
            try
            {
                // Blocks for up to CAR_NO_RESPONSE_TIME_MS milliseconds; the semaphore starts at
                // zero, so only the callback's Release ends the wait early.
                ret = semaphore.WaitOne(CAR_NO_RESPONSE_TIME_MS);
            }
            catch (Exception e)
            {
                // Any exception during the wait is logged and reported as a no-response error, the
                // same as a timeout.
                Log.e(e.StackTrace);
                throw new CardNoResponseException(CAR_NO_RESPONSE);
            }
            if (!ret)
            {
                throw new CardNoResponseException(CAR_NO_RESPONSE);
            }
            // A reply that arrived but failed, including one under five bytes, is thrown as
            // CAR_RUN_CMD_FAIL.
            if (!isCmdRunSucFlag[0])
            {
                throw new CardNoResponseException(CAR_RUN_CMD_FAIL);
            }
            return bytes[0];
        }

        private class onReceiveReadListenerAnonymousInnerClass : Iso15693Card.onReceiveReadListener
        {
            private readonly Iso15693Card outerInstance;

            private byte[][] returnBytes;
            private bool[] isCmdRunSucFlag;
            private System.Threading.Semaphore semaphore;
            public onReceiveReadListenerAnonymousInnerClass(Iso15693Card outerInstance, byte[][] returnBytes, bool[] isCmdRunSucFlag, System.Threading.Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.returnBytes = returnBytes;
                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }

            public void onReceiveRead(bool isCmdRunSuc, byte[] bytApduRtnData)
            {

                // Data is kept only on success, so a failed or short reply leaves the slot null.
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

                // Release follows the writes so the waiter never sees them half-done.
                semaphore.Release();
            }
        }





        /// <summary>
        /// 读多个数据块
        /// </summary>
        /// <param name="addr"> 第一个数据块的数据块地址 </param>
        /// <param name="number"> 数据块数量 </param>
        /// <returns> 数据块地址处存储的数据，如果执行失败将抛出CardException异常。 </returns>
        public virtual byte[] ReadMultiple(byte addr, byte number)
        {

            byte[][] bytes = new byte[][] { new byte[1] { 0 } };
            bool[] isCmdRunSucFlag = new bool[1];
            System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);
            bytes[0] = null;
            // Routing through ReadMultiple replaces mOnReceiveReadMultipleListener with this
            // adapter; the reply arrives already without its first byte.
            ReadMultiple(addr, number, new onReceiveReadMultipleListenerAnonymousInnerClass(this, bytes, isCmdRunSucFlag, semaphore));

            bool ret;
            try
            {
                // Waits a fixed 400 milliseconds here, not CAR_NO_RESPONSE_TIME_MS.
                ret = semaphore.WaitOne(400);
            }
            catch (Exception e)
            {
                Log.e(e.StackTrace);
                throw new CardNoResponseException(CAR_NO_RESPONSE);
            }
            if (!ret)
            {
                throw new CardNoResponseException(CAR_NO_RESPONSE);
            }
            // A null or too-short reply, or a device failure, is thrown as CAR_RUN_CMD_FAIL.
            if (!isCmdRunSucFlag[0])
            {
                throw new CardNoResponseException(CAR_RUN_CMD_FAIL);
            }
            // The reply without its first byte; for example, a 9-byte reply from the device
            // returns 8 bytes.
            return bytes[0];
        }



        /// <summary>
        /// 往数据块中写数据
        /// </summary>
        /// <param name="addr"> 数据块地址 </param>
        /// <param name="writeData"> 数据 </param>
        /// <returns> true为执行成功，如果执行失败将抛出CardException异常。 </returns>
        public virtual bool write(byte addr, byte[] writeData)
        {

            bool[] isCmdRunSucFlag = new bool[1];
            System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);
            // Routing through write replaces mOnReceiveWriteListener with this adapter.
            write(addr, writeData, new onReceiveWriteListenerAnonymousInnerClass(this, isCmdRunSucFlag, semaphore));

            bool ret;
            try
            {
                // Blocks for up to CAR_NO_RESPONSE_TIME_MS milliseconds for the write reply.
                ret = semaphore.WaitOne(CAR_NO_RESPONSE_TIME_MS);
            }
            catch (Exception e)
            {
                Log.e(e.StackTrace);
                throw new CardNoResponseException(CAR_NO_RESPONSE);
            }
            if (!ret)
            {
                throw new CardNoResponseException(CAR_NO_RESPONSE);
            }
            // Unlike read, a failed write is returned as false instead of thrown; only no reply at
            // all throws.
            return isCmdRunSucFlag[0];
        }

        private class onReceiveWriteListenerAnonymousInnerClass : Iso15693Card.onReceiveWriteListener
        {
            private readonly Iso15693Card outerInstance;

            private bool[] isCmdRunSucFlag;
            private System.Threading.Semaphore semaphore;
            public onReceiveWriteListenerAnonymousInnerClass(Iso15693Card outerInstance, bool[] isCmdRunSucFlag, System.Threading.Semaphore semaphore)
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

                // Release after the flag is set, so the waiting write sees the final result.
                semaphore.Release();

            }
        }





        /// <summary>
        /// 往数据块中写入多个数据
        /// </summary>
        /// <param name="addr"> 第一个数据块的数据块地址 </param>
        /// <param name="number"> 数据块数量 </param>
        /// <param name="writeData"> 数据 </param>
        /// <returns> true为执行成功，如果执行失败将抛出CardException异常。 </returns>
        public virtual bool writeMultiple(byte addr, byte number, byte[] writeData)
        {

            bool[] isCmdRunSucFlag = new bool[1];
            System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);
            // Routing through writeMultiple replaces mOnReceiveWriteMultipleListener with this
            // adapter.
            writeMultiple(addr, number, writeData, new onReceiveWriteMultipleListenerAnonymousInnerClass(this, isCmdRunSucFlag, semaphore));

            bool ret;
            try
            {
                // Waits a fixed 400 milliseconds, like ReadMultiple.
                ret = semaphore.WaitOne(400);
            }
            catch (Exception e)
            {
                Log.e(e.StackTrace);
                throw new CardNoResponseException(CAR_NO_RESPONSE);
            }
            if (!ret)
            {
                throw new CardNoResponseException(CAR_NO_RESPONSE);
            }
            // A failure reply comes back as false; only a timeout or an exception during the wait
            // throws.
            return isCmdRunSucFlag[0];
        }

        private class onReceiveWriteMultipleListenerAnonymousInnerClass : Iso15693Card.onReceiveWriteMultipleListener
        {
            private readonly Iso15693Card outerInstance;

            private bool[] isCmdRunSucFlag;
            private System.Threading.Semaphore semaphore;
            public onReceiveWriteMultipleListenerAnonymousInnerClass(Iso15693Card outerInstance, bool[] isCmdRunSucFlag, System.Threading.Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }

            public void onReceiveWriteMultiple(bool isCmdRunSuc)
            {
                if (isCmdRunSuc)
                {
                    isCmdRunSucFlag[0] = true;
                }
                else
                {
                    isCmdRunSucFlag[0] = false;
                }

                // Release after the flag is set, so the waiter reads the final value.
                semaphore.Release();

            }
        }




        /// <summary>
        /// 设备向卡片发送ISO15693指令
        /// </summary>
        /// <param name="data">设备向卡片发送的ISO15693指令消息体，需要按照ISO15693规定发送正确的指令 </param>
        /// <returns> 卡处理指令后返回的byte[] 数据，如果执行失败将抛出CardException异常。 </returns>
        public virtual byte[] transceive(byte[] data)
        {

            byte[][] bytes = new byte[][] { new byte[1] { 0 } };
            bool[] isCmdRunSucFlag = new bool[1];
            System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);
            bytes[0] = null;
            // Goes through cmd, so the bytes are sent as given and the reply is returned
            // untrimmed. The cmd call also replaces mOnReceiveCmdListener with this adapter.
            cmd(data, new onReceiveCmdListenerAnonymousInnerClass(this, bytes, isCmdRunSucFlag, semaphore));

            bool ret;
            try
            {
                // Blocks for up to CAR_NO_RESPONSE_TIME_MS milliseconds for the raw reply.
                ret = semaphore.WaitOne(CAR_NO_RESPONSE_TIME_MS);
            }
            catch (Exception e)
            {
                Log.e(e.StackTrace);
                throw new CardNoResponseException(CAR_NO_RESPONSE);
            }
            if (!ret)
            {
                throw new CardNoResponseException(CAR_NO_RESPONSE);
            }
            // A reply that reported failure is thrown as CAR_RUN_CMD_FAIL, so a returned array
            // always comes from a successful callback.
            if (!isCmdRunSucFlag[0])
            {
                throw new CardNoResponseException(CAR_RUN_CMD_FAIL);
            }
            return bytes[0];

        }

        private class onReceiveCmdListenerAnonymousInnerClass : Iso15693Card.onReceiveCmdListener
        {
            private readonly Iso15693Card outerInstance;

            private byte[][] returnBytes;
            private bool[] isCmdRunSucFlag;
            private System.Threading.Semaphore semaphore;
            public onReceiveCmdListenerAnonymousInnerClass(Iso15693Card outerInstance, byte[][] returnBytes, bool[] isCmdRunSucFlag, System.Threading.Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.returnBytes = returnBytes;
                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }

            public void onReceiveCmd(bool isCmdRunSuc, byte[] bytApduRtnData)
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

                // Release follows the writes so transceive reads a complete result.
                semaphore.Release();
            }
        }

        private class onReceiveReadMultipleListenerAnonymousInnerClass : Iso15693Card.onReceiveReadMultipleListener
        {
            private readonly Iso15693Card outerInstance;

            private byte[][] returnBytes;
            private bool[] isCmdRunSucFlag;
            private System.Threading.Semaphore semaphore;
            public onReceiveReadMultipleListenerAnonymousInnerClass(Iso15693Card outerInstance, byte[][] returnBytes, bool[] isCmdRunSucFlag, System.Threading.Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.returnBytes = returnBytes;
                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }

            public void onReceiveReadMultiple(bool isCmdRunSuc, byte[] bytApduRtnData)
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

                // Release follows the writes so ReadMultiple reads a complete result.
                semaphore.Release();
            }
        }

        private class onRecevieRfIso15693ReadMultipleBlockListenerAnonymousInnerClass : DeviceManager.DeviceManager.onRecevieRfIso15693ReadMultipleBlockListener
        {
            private readonly Iso15693Card outerInstance;

            public onRecevieRfIso15693ReadMultipleBlockListenerAnonymousInnerClass(Iso15693Card outerInstance)
            {
                this.outerInstance = outerInstance;
            }

            public void onRecevieRfIso15693ReadMultipleBlock(bool isSuc, byte[] returnData)
            {
                // A null reply or one under five bytes is reported as failure, with returnData
                // passed on as it came.
                if (returnData == null || returnData.Length < 5)
                {
                    if (outerInstance.mOnReceiveReadMultipleListener != null)
                    {
                        outerInstance.mOnReceiveReadMultipleListener.onReceiveReadMultiple(false, returnData);
                    }
                    return;
                }
                if (outerInstance.mOnReceiveReadMultipleListener != null)
                {
                    // Drops only the first byte and keeps the rest: a 9-byte reply becomes an
                    // 8-byte array. Unlike the single-block adapter, the length is not cut to
                    // four.
                    byte[] res = new byte[returnData.Length - 1];
                    System.Array.Copy(returnData, 1, res, 0, res.Length);
                    outerInstance.mOnReceiveReadMultipleListener.onReceiveReadMultiple(isSuc, res);
                }
            }
        }
    }

}
