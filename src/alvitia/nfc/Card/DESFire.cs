/*
 * Sends raw commands to a DESFire card through the device manager's APDU request, either with a
 * callback or as a blocking call. cmd stores the caller's listener in mOnReceiveCmdListener and
 * gives the device manager an adapter, which passes the response to that field's listener when it
 * arrives. transceive does not use cmd or that field. Instead it passes its own adapter, which
 * saves the response, sets a success flag and releases a semaphore. The caller waits on that
 * semaphore for CAR_NO_RESPONSE_TIME_MS.
 */
using System;

using System.Threading;
using alvitia.Tool;



using alvitia.nfc.DeviceManager;
using alvitia.nfc.DKException;

namespace alvitia.nfc.Card
{
	public class DESFire : Card
	{
        public DESFire.onReceiveCmdListener mOnReceiveCmdListener;
        public DESFire(DeviceManager.DeviceManager deviceManager) : base(deviceManager)
		{
	
		}

		public DESFire(DeviceManager.DeviceManager deviceManager, byte[] uid, byte[] atr) : base(deviceManager, uid, atr)
		{
		}

		public virtual void cmd(byte[] cmdBytes, DESFire.onReceiveCmdListener listener)
		{
            // Replacing this field before a response arrives sends that response to the newer
            // listener.
            this.mOnReceiveCmdListener = listener;
            this.deviceManager.requestRfmSentApduCmd(cmdBytes, new onReceiveRfmSentApduCmdListenerAnonymousInnerClass(this));
        }

		public virtual byte[] transceive(byte[] data)
		{
			// One-element arrays carry the response and the flag from the adapter back to the
			// waiting thread; the slot is reset to null so a failure leaves no data.
			var bytes = new byte[][]{new byte[1]};
            var isCmdRunSucFlag = new bool[]{ false};

			// The count starts at zero so WaitOne blocks until the adapter releases it once.
			var semaphore = new Semaphore(0, 1);
			bytes[0] = null;


            this.deviceManager.requestRfmSentApduCmd(data, new onReceiveRfmSentApduCmdListenerAnonymousInnerClass2(this,bytes,isCmdRunSucFlag,semaphore));

            bool waitresult = false;
            try
            {
              waitresult = semaphore.WaitOne(CAR_NO_RESPONSE_TIME_MS);
            }
            catch (Exception e)
            {
                DKLog.Log.e(e.StackTrace);
                throw new CardNoResponseException(CAR_NO_RESPONSE);
            }

            // A timeout and a device-reported failure both throw CardNoResponseException, but with
            // different messages.
            if (!waitresult)
            {
                throw new CardNoResponseException(CAR_NO_RESPONSE);
            }


            if (!isCmdRunSucFlag[0])
            {
                throw new CardNoResponseException(CAR_RUN_CMD_FAIL);
            }

            return bytes[0];

        }

        private class onReceiveRfmSentApduCmdListenerAnonymousInnerClass : DeviceManager.DeviceManager.onReceiveRfmSentApduCmdListener
        {
            private readonly DESFire outerInstance;

            public onReceiveRfmSentApduCmdListenerAnonymousInnerClass(DESFire outerInstance)
            {
                this.outerInstance = outerInstance;
            }

            public void onReceiveRfmSentApduCmd(bool isCmdRunSuc, byte[] bytApduRtnData)
            {
                if (outerInstance.mOnReceiveCmdListener != null)
                {
                    outerInstance.mOnReceiveCmdListener.onReceiveCmdExchange(isCmdRunSuc, bytApduRtnData);
                }
            }
        }

        private class onReceiveRfmSentApduCmdListenerAnonymousInnerClass2 : DeviceManager.DeviceManager.onReceiveRfmSentApduCmdListener
        {
            private readonly DESFire outerInstance;

            private byte[][] returnBytes;


            private bool[] isCmdRunSucFlag;

            private Semaphore semaphore;

            public onReceiveRfmSentApduCmdListenerAnonymousInnerClass2(DESFire outerInstance,byte[][] returnBytes, bool[] isCmdRunSucFlag,Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.returnBytes = returnBytes;

                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }


            public void onReceiveRfmSentApduCmd(bool isCmdRunSuc, byte[] bytApduRtnData)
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

        public interface onReceiveCmdListener
        {
            /// <summary>
            /// Receives the success flag and the returned bytes that the cmd adapter passes on from
            /// the device manager.
            /// </summary>
            void onReceiveCmdExchange(bool isCmdRunSuc, byte[] bytCmdRtnData);
        }
    }
}
