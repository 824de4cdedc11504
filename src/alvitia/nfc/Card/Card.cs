/*
 * Holds a card's device manager, UID and ATR, and closes the RF link either with a callback or as
 * a blocking call. The callback form sends a close request to the device manager with an adapter.
 * That adapter passes the result to whatever listener is stored in mOnReceiveCloseListener when
 * the result arrives. The blocking form reuses the callback form with a listener that records the
 * result and releases a semaphore, then waits up to CAR_NO_RESPONSE_TIME_MS for it.
 */
using alvitia.DKLog;
using alvitia.nfc.DeviceManager;
using alvitia.nfc.DKException;
using System;
using System.Threading;

namespace alvitia.nfc.Card
{
	public class Card
	{
		/// <summary>
		/// Timeout for the blocking calls of the card classes.
		/// </summary>
		public const int CAR_NO_RESPONSE_TIME_MS = 200;
		/// <summary>
		/// Message of the CardNoResponseException thrown when a blocking call's wait times out or
		/// fails.
		/// </summary>
		public const string CAR_NO_RESPONSE = "卡片超时无响应！";
		/// <summary>
		/// Message used by subclasses when the device reports that a command failed.
		/// </summary>
		public const string CAR_RUN_CMD_FAIL = "卡片运行指令失败！";

		public alvitia.nfc.DeviceManager.DeviceManager deviceManager = null;
		public byte[] uid = null;
		public byte[] atr = null;
		/// <summary>
		/// Only one close listener is kept, so a second close before the first result arrives
		/// replaces it and that result goes to the newer listener.
		/// </summary>
		public Card.onReceiveCloseListener mOnReceiveCloseListener = null;

		public Card(alvitia.nfc.DeviceManager.DeviceManager deviceManager)
		{
			this.deviceManager = deviceManager;
		}

		public Card(alvitia.nfc.DeviceManager.DeviceManager deviceManager, byte[] uid, byte[] atr)
		{
			this.deviceManager = deviceManager;
			this.uid = uid;
			this.atr = atr;
		}

		public virtual string uidToString()
		{
			// A null or empty UID gives null rather than an empty string.
			if (uid == null || uid.Length == 0)
			{
				return null;
			}
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			for (int b = 0; b < uid.Length; b++)
			{
				// Two lowercase hex digits per byte with no separator: {0x04, 0xA1} becomes
				// "04a1".
				sb.Append(string.Format("{0:x2}", uid[b]));
			}
			return sb.ToString();
		}

		public virtual void close(Card.onReceiveCloseListener listener)
		{
			mOnReceiveCloseListener = listener;
			deviceManager.requestRfmClose(new onReceiveRfmCloseListenerAnonymousInnerClass(this));
		}

		public virtual bool close()
		{
			// A close reports only success through the flag.
			bool[] isCmdRunSucFlag = new bool[1];
			// The count starts at zero so WaitOne blocks until the listener releases it once.
			System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);
			close(new onReceiveCloseListenerAnonymousInnerClass(this, isCmdRunSucFlag, semaphore));
			bool isSemaphore;
			try
			{
				isSemaphore = semaphore.WaitOne(CAR_NO_RESPONSE_TIME_MS);
			}
			catch (Exception e)
			{
				Log.e(e.StackTrace);
				throw new CardNoResponseException(CAR_NO_RESPONSE);
			}
			// A timeout throws instead of returning false, so false means the device answered that
			// the close failed.
			if (!isSemaphore)
			{
				throw new CardNoResponseException(CAR_NO_RESPONSE);
			}
			return isCmdRunSucFlag[0];
		}

		private class onReceiveRfmCloseListenerAnonymousInnerClass : alvitia.nfc.DeviceManager.DeviceManager.onReceiveRfmCloseListener
		{
			private readonly Card outerInstance;

			public onReceiveRfmCloseListenerAnonymousInnerClass(Card outerInstance)
			{
				this.outerInstance = outerInstance;
			}

			public void onReceiveRfmClose(bool blnIsCloseSuc)
			{
				if (outerInstance.mOnReceiveCloseListener != null)
				{
					outerInstance.mOnReceiveCloseListener.onReceiveClose(blnIsCloseSuc);
				}
			}
		}

		private class onReceiveCloseListenerAnonymousInnerClass : onReceiveCloseListener
		{
			private readonly Card outerInstance;

			private bool[] isCmdRunSucFlag;
			private System.Threading.Semaphore semaphore;

			public onReceiveCloseListenerAnonymousInnerClass(Card outerInstance, bool[] isCmdRunSucFlag, System.Threading.Semaphore semaphore)
			{
				this.outerInstance = outerInstance;
				this.isCmdRunSucFlag = isCmdRunSucFlag;
				this.semaphore = semaphore;
			}

			public void onReceiveClose(bool isOk)
			{
				if (isOk)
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

		public interface onReceiveCloseListener
		{
			void onReceiveClose(bool isOk);
		}
	}
}
