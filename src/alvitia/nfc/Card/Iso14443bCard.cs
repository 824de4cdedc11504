/*
 * Sends ISO14443B command bytes (BPDUs) to a card through the device manager, either
 * asynchronously with a listener or synchronously through transceive. The asynchronous path stores
 * the caller's listener in a public field and gives the device manager an adapter that forwards
 * the reply to whatever that field holds. transceive instead passes an adapter that writes the
 * outcome into one-element arrays and releases a semaphore, while the calling thread blocks on
 * that semaphore until the reply arrives or the wait times out.
 */
using System;
using alvitia.DKLog;
using alvitia.nfc.DKException;

namespace alvitia.nfc.Card
{



    /// <summary>
    /// ISO14443B 协议通用型卡片类
    /// </summary>
    public class Iso14443bCard : Card
    {

        /// <summary>
        /// The adapter reads this field when the reply arrives, not when the request is sent, so
        /// the reply goes to whichever listener is held at that moment and is dropped if the field
        /// is null.
        /// </summary>
        public Iso14443bCard.onReceiveBpduExchangeListener mOnReceiveBpduExchangeListener;

        public Iso14443bCard(DeviceManager.DeviceManager deviceManager) : base(deviceManager)
        {

        }

        public Iso14443bCard(DeviceManager.DeviceManager deviceManager, byte[] uid, byte[] atr) : base(deviceManager, uid, atr)
        {

        }


        /// <summary>
        /// 设备向Iso14443b卡片发送Bpdu指令
        /// </summary>
        /// <param name="apduBytes">设备发送的Bpdu指令                                      消息体</param>
        /// <param name="listener">Bpdu指令执行完毕时的回调接口</param>
        public virtual void bpduExchange(byte[] apduBytes, onReceiveBpduExchangeListener listener)
        {
            mOnReceiveBpduExchangeListener = listener;
            // Returns without waiting; the outcome comes later through the adapter below.
            deviceManager.requestRfmSentBpduCmd(apduBytes, new onReceiveRfmSentBpduCmdListenerAnonymousInnerClass(this));
        }

        /// <summary>
        /// Forwards the device manager's reply, success flag and data unchanged, to the card's
        /// stored listener.
        /// </summary>
        private class onReceiveRfmSentBpduCmdListenerAnonymousInnerClass : DeviceManager.DeviceManager.onReceiveRfmSentBpduCmdListener
        {
            private readonly Iso14443bCard outerInstance;

            public onReceiveRfmSentBpduCmdListenerAnonymousInnerClass(Iso14443bCard outerInstance)
            {
                this.outerInstance = outerInstance;
            }

            public void onReceiveRfmSentBpduCmd(bool isCmdRunSuc, byte[] bytBpduRtnData)
            {
                if (outerInstance.mOnReceiveBpduExchangeListener != null)
                {
                    outerInstance.mOnReceiveBpduExchangeListener.onReceiveBpduExchange(isCmdRunSuc, bytBpduRtnData);
                }

            }
        }







        /// <summary>
        /// 执行ISO14443b的Bpdu指令，无回调方式。
        /// </summary>
        /// <param name="data"> APDU消息体 </param>
        /// <returns> 卡处理指令后返回的byte[] 数据，如果执行失败将抛出CardException异常。 </returns>
        public virtual byte[] transceive(byte[] data)
        {


            // One-element arrays give the listener object storage that this method can still read
            // after the wait ends.
            byte[][] bytes = new byte[][] { new byte[1] { 0 } };
            bool[] isCmdRunSucFlag = new bool[1];
            // Starts at zero with a maximum of one, so WaitOne blocks until the callback calls
            // Release.
            System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);
            // Cleared before the request so that the returned value can only be one the callback
            // stored.
            bytes[0] = null;
            deviceManager.requestRfmSentBpduCmd(data, new onReceiveRfmSentBpduCmdListenerAnonymousInnerClass2(this, bytes, isCmdRunSucFlag, semaphore));

            bool ret;
            try
            {
                // Waits at most CAR_NO_RESPONSE_TIME_MS milliseconds (a base class constant);
                // false means the callback did not run in time.
                ret = semaphore.WaitOne(CAR_NO_RESPONSE_TIME_MS);
            }
            catch (Exception e)
            {
                // Any exception raised while waiting is logged and reported as the same
                // no-response error as a timeout.
                Log.e(e.StackTrace);
                throw new CardNoResponseException(CAR_NO_RESPONSE);
            }
            if (!ret)
            {
                throw new CardNoResponseException(CAR_NO_RESPONSE);
            }
            // A reply that did arrive but reported failure is thrown as CAR_RUN_CMD_FAIL instead
            // of being returned.
            if (!isCmdRunSucFlag[0])
            {
                throw new CardNoResponseException(CAR_RUN_CMD_FAIL);
            }
            return bytes[0];

        }

        private class onReceiveRfmSentBpduCmdListenerAnonymousInnerClass2 : DeviceManager.DeviceManager.onReceiveRfmSentBpduCmdListener
        {
            private readonly Iso14443bCard outerInstance;

            private byte[][] returnBytes;
            private bool[] isCmdRunSucFlag;
            private System.Threading.Semaphore semaphore;
            public onReceiveRfmSentBpduCmdListenerAnonymousInnerClass2(Iso14443bCard outerInstance, byte[][] returnBytes, bool[] isCmdRunSucFlag, System.Threading.Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.returnBytes = returnBytes;
                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }

            public void onReceiveRfmSentBpduCmd(bool isCmdRunSuc, byte[] bytApduRtnData)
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

                // The flag and data are written before Release, so the waiting thread reads both
                // only after they are set.
                semaphore.Release();
            }
        }





        /// <summary>
        /// 当执行bpduExchange时的监听器
        /// </summary>
        public interface onReceiveBpduExchangeListener
        {


            /// <summary>
            /// bpduExchange执行结束时的回调方法。
            /// </summary>
            /// <param name="isCmdRunSuc"> 该指令是否成功        执行（不是指返回码）。 </param>
            /// <param name="bytBpduRtnData"> 卡处理指令后返回的 byte[] 数据。 </param>
            void onReceiveBpduExchange(bool isCmdRunSuc, byte[] bytBpduRtnData);
        }

    }

}
