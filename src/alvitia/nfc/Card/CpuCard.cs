/*
 * Sends APDUs to a CPU card through the device manager, either with a callback or as a blocking
 * call with a timeout. apduExchange stores the caller's listener and gives the device manager an
 * adapter, which passes the response to whatever listener is stored when it arrives. transceive
 * builds on apduExchange. Its listener saves the response in a one-slot array, sets a success flag
 * and releases a semaphore. Meanwhile the calling thread waits on that semaphore, then returns the
 * bytes or throws CardNoResponseException.
 */
using System;

using System.Threading;


using alvitia.Tool;
using alvitia.nfc.DeviceManager;
using alvitia.nfc.DKException;

namespace alvitia.nfc.Card
{
	public class CpuCard : Card
	{

        public  CpuCard.onReceiveApduExchangeListener mOnReceiveApduExchangeListener;


        public CpuCard(DeviceManager.DeviceManager deviceManager) : base(deviceManager)
        {
        }

        public CpuCard(DeviceManager.DeviceManager deviceManager, byte[] uid, byte[] atr) : base(deviceManager, uid, atr)
        {
        }


        public virtual void apduExchange(byte[] apduBytes, CpuCard.onReceiveApduExchangeListener listener)
		{
            // A single field holds the listener, so a second exchange before the first answer
            // sends that answer to the newer listener.
            this.mOnReceiveApduExchangeListener = listener;
            this.deviceManager.requestRfmSentApduCmd(apduBytes, new onReceiveRfmSentApduCmdListenerAnonymousInnerClass(this));
        }

		public virtual string transceive(string cmdStr, int timeout)
		{
			// StringTool turns the hex text into bytes here and turns the response back into hex
			// text afterwards.
			var cmdByte = StringTool.hexStringToBytes(cmdStr);
            var rtnByte = this.transceive(cmdByte, timeout);
			return StringTool.byteHexToSting(rtnByte);
		}

		public virtual byte[] transceive(byte[] data)
		{
			return this.transceive(data, CAR_NO_RESPONSE_TIME_MS);
		}

		public virtual byte[] transceive(byte[] data, int timeout)
		{
			// Locking on the card serializes blocking exchanges, so each one waits for its own
			// response before the next request is sent.
			lock (this)
			{
				if (data == null || data.Length == 0)
				{
					throw new CardNoResponseException("数据不能为null");
				}

				// One-element arrays let the listener object write results that the waiting thread
				// reads after the semaphore is released; the slot is reset to null so a failure
				// leaves no data.
				var bytes = new byte[][]{new byte[1]};
                var isCmdRunSucFlag = new bool[]{false};

				var semaphore = new Semaphore(0, 1);
				bytes[0] = null;



				this.apduExchange(data, new onReceiveApduExchangeListenerAnonymousInnerClass(this,bytes, isCmdRunSucFlag,semaphore));

                bool waitresult = false;
				try
				{
					// Waits up to timeout milliseconds; the one-argument overload passes
					// CAR_NO_RESPONSE_TIME_MS, which is 200.
					waitresult = semaphore.WaitOne(timeout);
				}
				catch (Exception e)
				{
					DKLog.Log.e(e.StackTrace);
					throw new CardNoResponseException(CAR_NO_RESPONSE);
				}

                if (!waitresult)
                {
                    throw new CardNoResponseException(CAR_NO_RESPONSE);
                }



				// This line runs only after a response arrives in time, and it clears the listener
				// field stored on the device manager.
				this.deviceManager.mOnReceiveRfmSentApduCmdListener = null;

				// A device-reported failure becomes an exception, so a returned array only comes
				// from an exchange the device reported as successful.
				if (!isCmdRunSucFlag[0])
				{
					throw new CardNoResponseException(CAR_RUN_CMD_FAIL);
				}

				return bytes[0];
			}
		}

        private class onReceiveRfmSentApduCmdListenerAnonymousInnerClass : DeviceManager.DeviceManager.onReceiveRfmSentApduCmdListener
        {
            private readonly CpuCard outerInstance;

            public onReceiveRfmSentApduCmdListenerAnonymousInnerClass(CpuCard outerInstance)
            {
                this.outerInstance = outerInstance;
            }

            public void onReceiveRfmSentApduCmd(bool isCmdRunSuc, byte[] bytApduRtnData)
            {
                if (outerInstance.mOnReceiveApduExchangeListener != null)
                {
                    outerInstance.mOnReceiveApduExchangeListener.onReceiveApduExchange(isCmdRunSuc, bytApduRtnData);
                }
            }
        }

        private class onReceiveApduExchangeListenerAnonymousInnerClass : onReceiveApduExchangeListener
        {
            private readonly CpuCard outerInstance;

            private byte[][] returnBytes;


            private bool[] isCmdRunSucFlag;

            private Semaphore semaphore;

            public onReceiveApduExchangeListenerAnonymousInnerClass(CpuCard outerInstance, byte[][] returnBytes, bool[] isCmdRunSucFlag, Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.returnBytes = returnBytes;

                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }

            public void onReceiveApduExchange(bool isCmdRunSuc, byte[] bytApduRtnData)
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

        public interface onReceiveApduExchangeListener
		{
             void onReceiveApduExchange(bool isCmdRunSuc, byte[] bytApduRtnData);
         }
	}
}
