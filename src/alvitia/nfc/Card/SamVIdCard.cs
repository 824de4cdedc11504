/*
 * Wraps an ID-card reader's secure access module behind blocking calls. Each request goes to the
 * device manager together with a listener, and the calling thread waits on a semaphore until that
 * listener reports back or a timeout passes. Results travel from the listener to the caller
 * through single-element arrays that both sides share. lock(this) keeps at most one outstanding
 * request per card instance.
 */
using System;
using System.Threading;
using alvitia.nfc.DeviceManager;
using alvitia.nfc.DKException;
using alvitia.DKLog;

namespace alvitia.nfc.Card
{
    public class SamVIdCard:Card
{
    /// <summary>
    /// Kept here so both blocking calls can post requests to the device manager; the same instance
    /// is also passed to the base constructor.
    /// </summary>
    internal alvitia.nfc.DeviceManager.DeviceManager mDeviceManager;

    public SamVIdCard(alvitia.nfc.DeviceManager.DeviceManager deviceManager):base(deviceManager)
    {
        this.mDeviceManager = deviceManager;
    }

    /// <summary>
    /// Fetches the module's initialisation data. It throws CardNoResponseException when the wait
    /// times out after CAR_NO_RESPONSE_TIME_MS, when the wait itself throws, or when the listener
    /// reports failure. A value is therefore returned only after a successful callback.
    /// </summary>
    public virtual byte[] SamVInitData
    {
        get
        {
            lock (this)
            {
                // One-element arrays act as mutable boxes that the listener writes into, since the
                // listener cannot assign to this method's locals.
                byte[][] samVInitData = new byte[][] { new byte[1] };
                bool[] isCmdRunSucFlag = new bool[] { false };
                // Starts at zero with a maximum of one, so WaitOne blocks until the listener's
                // single Release.
                Semaphore semaphore = new Semaphore(0, 1);
    
                // The placeholder array is replaced with null here, so it is never the returned
                // value.
                samVInitData[0] = null;
                mDeviceManager.requestSamVInitData(new onReceiveGetSamVInitDataListenerAnonymousInnerClass(this, samVInitData, isCmdRunSucFlag, semaphore)
                    );
    
                bool waitSuc = false;
                try
                {
                    // If this times out and the callback arrives later, the callback writes into
                    // arrays that no caller reads any more.
                    waitSuc = semaphore.WaitOne(CAR_NO_RESPONSE_TIME_MS);
                }
                catch (Exception e)
                {
                    Log.e(e.StackTrace);
                    throw new CardNoResponseException(CAR_NO_RESPONSE);
                }
    
                if (!waitSuc)
                    throw new CardNoResponseException(CAR_NO_RESPONSE);
                if (!isCmdRunSucFlag[0])
                    throw new CardNoResponseException("读取身份证初始化数据失败，请不要移动身份证");
                return samVInitData[0];
            }
        }
    }

        /// <summary>
        /// Completion callback for the init-data request: it stores the data or null along with the
        /// success flag.
        /// </summary>
        private class onReceiveGetSamVInitDataListenerAnonymousInnerClass : alvitia.nfc.DeviceManager.DeviceManager.onReceiveGetSamVInitDataListener
        {
            private readonly SamVIdCard outerInstance;
            private byte[][] returnBytes;
            private bool[] isCmdRunSucFlag;
            private Semaphore semaphore;

            public onReceiveGetSamVInitDataListenerAnonymousInnerClass(SamVIdCard outerInstance, byte[][] returnBytes, bool[] isCmdRunSucFlag, Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.returnBytes = returnBytes;
                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }

            public void onReceiveGetSamVInitData(bool isCmdRunSuc, byte[] initData)
            {
                if (isCmdRunSuc)
                {
                    returnBytes[0] = initData;
                    isCmdRunSucFlag[0] = true;
                }
                else
                {
                    returnBytes[0] = null;
                    isCmdRunSucFlag[0] = false;
                }
                // Released in both branches and only after both writes, so the waiting getter
                // wakes either way and sees the result and flag together.
                semaphore.Release();
            }
        }

        /// <summary>
        /// Sends one APDU to the module and blocks for its reply, with the same failure handling as
        /// SamVInitData but a fixed 2000 ms wait. Null or empty input is rejected before anything
        /// is sent to the device manager.
        /// </summary>
        public virtual byte[] transceive(byte[] data)
        {
            lock (this)
            {
                if (data == null || data.Length == 0)
                    throw new CardNoResponseException("数据不能为null");

                byte[][] returnBytes = new byte[][] { new byte[1] };
                bool[] isCmdRunSucFlag = new bool[] { false };
                Semaphore semaphore = new Semaphore(0, 1);

                returnBytes[0] = null;
                mDeviceManager.requestSamVDataExchange(data, new onReceiveGetSamVApduListenerAnonymousInnerClass(this, returnBytes, isCmdRunSucFlag, semaphore)
                    );

                bool waitSuc = false;
                try
                {
                    waitSuc = semaphore.WaitOne(2000);
                }
                catch (Exception e)
                {
                    Log.e(e.StackTrace);
                    throw new CardNoResponseException(CAR_NO_RESPONSE);
                }

                if (!waitSuc)
                    throw new CardNoResponseException(CAR_NO_RESPONSE);
                if (!isCmdRunSucFlag[0])
                    throw new CardNoResponseException("读取身份证数据失败，请不要移动身份证");
                return returnBytes[0];
            }
        }

        /// <summary>
        /// Mirrors the init-data listener, but for APDU replies to transceive, sharing that call's
        /// boxes and semaphore.
        /// </summary>
        private class onReceiveGetSamVApduListenerAnonymousInnerClass : alvitia.nfc.DeviceManager.DeviceManager.onReceiveGetSamVApduListener
        {
            private readonly SamVIdCard outerInstance;
            private byte[][] returnBytes;
            private bool[] isCmdRunSucFlag;
            private Semaphore semaphore;

            public onReceiveGetSamVApduListenerAnonymousInnerClass(SamVIdCard outerInstance, byte[][] returnBytes, bool[] isCmdRunSucFlag, Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.returnBytes = returnBytes;
                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }

            public void onReceiveGetSamVApdu(bool isCmdRunSuc, byte[] bytApduRtnData)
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
    }
}
