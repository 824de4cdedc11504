/*
 * Drives a card of the Ultralight command set through the device manager. Each command is framed
 * as a byte array whose first byte is one of the command codes below. The frame goes to
 * deviceManager.requestRfmUltralightCmd; long reads and long writes use their own device-manager
 * requests instead. Each asynchronous method stores its caller's listener in a per-command field,
 * and a small forwarding class reads that field when the reply arrives and passes the result on.
 * Each blocking variant wraps its asynchronous twin: it creates one-element holders and a
 * semaphore, passes a listener that fills the holders and releases the semaphore, then waits up to
 * CAR_NO_RESPONSE_TIME_MS, turning a timeout or a failed wait into CardNoResponseException.
 */
using alvitia.DKLog;
using alvitia.nfc.DeviceManager;
using alvitia.nfc.DKException;
using System;
using System.Threading;

namespace alvitia.nfc.Card
{
	/// <summary>
	/// Adds Ultralight commands to Card. The deviceManager field and the CAR_* timeout and message
	/// values used below are inherited, not declared here.
	/// </summary>
	public class Ultralight : Card
	{
		public const int UL_MAX_FAST_READ_BLOCK_NUM = 4;
		public const int LONG_READ_MAX_NUMBER = 48;

		/// <summary>
		/// One listener slot per asynchronous command. A slot is read when the reply arrives, not
		/// when the request is sent. So if a second request of the same kind starts before the
		/// first answers, the first reply goes to the second listener. The slots are public, so a
		/// caller can also set or clear them directly; a null slot means the reply is dropped.
		/// </summary>
		public Ultralight.onReceiveGetVersionListener mOnReceiveGetVersionListener = null;
		public Ultralight.onReceiveReadListener mOnReceiveReadListener = null;
		public Ultralight.onReceiveFastReadListener mOnReceiveFastReadListener = null;
		public Ultralight.onReceiveWriteListener mOnReceiveWriteListener = null;
		public Ultralight.onReceiveReadCntListener mOnReceiveReadCntListener = null;
		public Ultralight.onReceivePwdAuthListener mOnReceivePwdAuthListener = null;
		public Ultralight.onReceiveCmdListener mOnReceiveCmdListener = null;

		/// <summary>
		/// First byte of every command frame. The READ_CNT and PWD_AUTH frames are built with their
		/// fixed or checked arguments below; the others carry addresses or nothing.
		/// </summary>
		internal static readonly byte UL_GET_VERSION_CMD = 0x60;
		internal static readonly byte UL_READ_CMD = 0x30;
		internal static readonly byte UL_FAST_READ_CMD = 0x3A;
		internal static readonly byte UL_WRITE_CMD = 0xA2;
		internal static readonly byte UL_READ_CNT_CMD = 0x39;
		internal static readonly byte UL_PWD_AUTH_CMD = 0x1B;

		public Ultralight(alvitia.nfc.DeviceManager.DeviceManager deviceManager) : base(deviceManager)
		{
		}

		public Ultralight(alvitia.nfc.DeviceManager.DeviceManager deviceManager, byte[] uid, byte[] atr) : base(deviceManager, uid, atr)
		{
		}

		/// <summary>
		/// Sends the one-byte GET_VERSION frame. The reply reaches listener through the forwarding
		/// class, with the success flag and the returned bytes unchanged.
		/// </summary>
		public virtual void getVersion(Ultralight.onReceiveGetVersionListener listener)
		{
			mOnReceiveGetVersionListener = listener;
			byte[] bytCmd = new byte[] { UL_GET_VERSION_CMD };
			deviceManager.requestRfmUltralightCmd(bytCmd, new onReceiveRfmUltralightCmdListenerAnonymousInnerClass(this));
		}

		/// <summary>
		/// Blocking form of getVersion. Returns the version bytes, or throws
		/// CardNoResponseException: with CAR_NO_RESPONSE when no reply comes in time, and with
		/// CAR_RUN_CMD_FAIL when the reply reports failure.
		/// </summary>
		public virtual byte[] Version
		{
			get
			{
				// One-element arrays serve as holders the callback can write into, because the
				// listener object is built before any result exists. The slot is reset to null so
				// a failure leaves nothing behind.
				byte[][] returnBytes = new byte[][] { new byte[1] };
				bool[] isCmdRunSucFlag = new bool[1];
				// An initial count of 0 makes WaitOne block until the callback's single Release.
				// The maximum of 1 matches the one reply expected per request.
				System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);
				returnBytes[0] = null;
				// If the listener is called before getVersion returns, Release has already
				// happened and the wait below returns at once.
				getVersion(new onReceiveGetVersionListenerAnonymousInnerClass(this, returnBytes, isCmdRunSucFlag, semaphore));

				bool isSemaphore;
				try
				{
					// If the reply arrives later, the callback still writes into the arrays,
					// but no one reads them.
					isSemaphore = semaphore.WaitOne(CAR_NO_RESPONSE_TIME_MS);
				}
				catch (Exception e)
				{
					// Any exception from the wait is logged and then reported to the caller as no
					// response.
					Log.e(e.StackTrace);
					throw new CardNoResponseException(CAR_NO_RESPONSE);
				}

				// False means the timeout ran out with no Release.
				if (!isSemaphore)
				{
					throw new CardNoResponseException(CAR_NO_RESPONSE);
				}

				// The callback did release, but with a failure flag; returnBytes[0] is null in
				// that case.
				if (!isCmdRunSucFlag[0])
				{
					throw new CardNoResponseException(CAR_RUN_CMD_FAIL);
				}

				return returnBytes[0];
			}
		}

		/// <summary>
		/// Sends {0x30, address}; for example, read(0x04, l) sends 30 04. The reply bytes go to
		/// listener exactly as the device manager returns them.
		/// </summary>
		public virtual void read(byte address, Ultralight.onReceiveReadListener listener)
		{
			mOnReceiveReadListener = listener;
			byte[] bytCmd = new byte[] { UL_READ_CMD, address };
			deviceManager.requestRfmUltralightCmd(bytCmd, new onReceiveRfmUltralightCmdListenerAnonymousInnerClass2(this));
		}

		/// <summary>
		/// Blocking read. Returns the reply bytes, or throws CAR_NO_RESPONSE on timeout and
		/// CAR_RUN_CMD_FAIL on failure, using the same holder and semaphore steps as Version.
		/// </summary>
		public virtual byte[] read(byte addr)
		{
			byte[][] returnBytes = new byte[][] { new byte[1] };
			bool[] isCmdRunSucFlag = new bool[1];
			System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);
			returnBytes[0] = null;
			read(addr, new onReceiveReadListenerAnonymousInnerClass(this, returnBytes, isCmdRunSucFlag, semaphore));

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

			if (!isSemaphore)
			{
				throw new CardNoResponseException(CAR_NO_RESPONSE);
			}
			if (!isCmdRunSucFlag[0])
			{
				throw new CardNoResponseException(CAR_RUN_CMD_FAIL);
			}
			return returnBytes[0];
		}

		/// <summary>
		/// Sends {0x3A, start, end} to read a range of pages in one frame; for example, fastRead(4,
		/// 7, l) sends 3A 04 07. When start is greater than end, nothing is sent: listener gets
		/// false and null at once, on the calling thread.
		/// </summary>
		public virtual void fastRead(byte startAddress, byte endAddress, Ultralight.onReceiveFastReadListener listener)
		{
			mOnReceiveFastReadListener = listener;
			// The byte comparison is unsigned, so a range from 0x10 to 0xF0 passes and one from
			// 0xF0 to 0x10 is refused.
			if (startAddress > endAddress)
			{
				if (mOnReceiveFastReadListener != null)
				{
					mOnReceiveFastReadListener.onReceiveFastRead(false, null);
				}
			}
			else
			{
				byte[] bytCmd = new byte[] { UL_FAST_READ_CMD, startAddress, endAddress };
				deviceManager.requestRfmUltralightCmd(bytCmd, new onReceiveRfmUltralightCmdListenerAnonymousInnerClass3(this));
			}
		}

		/// <summary>
		/// Blocking fastRead. With an inverted range, the listener releases the semaphore before
		/// the wait begins, so the call throws CAR_RUN_CMD_FAIL without waiting out the timeout.
		/// </summary>
		public virtual byte[] fastRead(byte startAddress, byte endAddress)
		{
			byte[][] returnBytes = new byte[][] { new byte[1] };
			bool[] isCmdRunSucFlag = new bool[1];
			System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);
			returnBytes[0] = null;
			fastRead(startAddress, endAddress, new onReceiveFastReadListenerAnonymousInnerClass(this, returnBytes, isCmdRunSucFlag, semaphore));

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

			if (!isSemaphore)
			{
				throw new CardNoResponseException(CAR_NO_RESPONSE);
			}
			if (!isCmdRunSucFlag[0])
			{
				throw new CardNoResponseException(CAR_RUN_CMD_FAIL);
			}
			return returnBytes[0];
		}

		/// <summary>
		/// Blocking read of number units starting at startAddress, as passed to the device
		/// manager's own long-read request rather than a framed command. It has no asynchronous
		/// twin and no listener slot; results and errors are handled as in read(byte).
		/// </summary>
		public virtual byte[] longReadSingle(byte startAddress, int number)
		{
			byte[][] returnBytes = new byte[][] { new byte[1] };
			bool[] isCmdRunSucFlag = new bool[1];
			System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);
			returnBytes[0] = null;
			deviceManager.requestRfmUltralightLongRead(startAddress, number, new onReceiveUlLongReadListenerAnonymousInnerClass(this, returnBytes, isCmdRunSucFlag, semaphore));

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
			if (!isSemaphore)
			{
				throw new CardNoResponseException(CAR_NO_RESPONSE);
			}
			if (!isCmdRunSucFlag[0])
			{
				throw new CardNoResponseException(CAR_RUN_CMD_FAIL);
			}
			return returnBytes[0];
		}

		/// <summary>
		/// Sends {0xA2, address, data[0], data[1], data[2], data[3]}; only the first four bytes of
		/// data go out. For example, write(5, {1,2,3,4}, l) sends A2 05 01 02 03 04. Data shorter
		/// than four bytes throws IndexOutOfRangeException before anything is sent.
		/// </summary>
		public virtual void write(byte address, byte[] data, Ultralight.onReceiveWriteListener listener)
		{
			mOnReceiveWriteListener = listener;
			byte[] bytCmd = new byte[] { UL_WRITE_CMD, address, data[0], data[1], data[2], data[3] };
			deviceManager.requestRfmUltralightCmd(bytCmd, new onReceiveRfmUltralightCmdListenerAnonymousInnerClass4(this));
		}

		/// <summary>
		/// Blocking write. Unlike read, a failure reported in the reply returns false instead of
		/// throwing; only a missing reply throws.
		/// </summary>
		public virtual bool write(byte addr, byte[] writeData)
		{
			bool[] isCmdRunSucFlag = new bool[1];
			System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);
			write(addr, writeData, new onReceiveWriteListenerAnonymousInnerClass(this, isCmdRunSucFlag, semaphore));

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

			if (!isSemaphore)
			{
				throw new CardNoResponseException(CAR_NO_RESPONSE);
			}
			return isCmdRunSucFlag[0];
		}

		/// <summary>
		/// Blocking write of data from startAddress, through the device manager's long-write
		/// request instead of a framed command. It throws only when no reply arrives in time; a
		/// failed write returns false.
		/// </summary>
		public virtual bool longWriteSingle(byte startAddress, byte[] data)
		{
			// Only the success flag comes back from a long write.
			bool[] isCmdRunSucFlag = new bool[1];
			System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);

			deviceManager.requestRfmUltralightLongWrite(startAddress, data, new onReceiveUlLongWriteListenerAnonymousInnerClass(this, isCmdRunSucFlag, semaphore));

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
			if (!isSemaphore)
			{
				throw new CardNoResponseException(CAR_NO_RESPONSE);
			}
			return isCmdRunSucFlag[0];
		}

		/// <summary>
		/// Sends the fixed two-byte frame {0x39, 2}. The forwarding class passes only the reply
		/// bytes to listener, so the success flag is lost on this path.
		/// </summary>
		public virtual void readCnt(Ultralight.onReceiveReadCntListener listener)
		{
			mOnReceiveReadCntListener = listener;
			byte[] bytCmd = new byte[] { UL_READ_CNT_CMD, 2 };
			deviceManager.requestRfmUltralightCmd(bytCmd, new onReceiveRfmUltralightCmdListenerAnonymousInnerClass5(this));
		}

		/// <summary>
		/// Blocking readCnt. With no success flag to check, it returns whatever bytes the reply
		/// carried, possibly null, and throws only on timeout.
		/// </summary>
		public virtual byte[] readCnt()
		{
			byte[][] returnBytes = new byte[][] { new byte[1] };
			System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);
			returnBytes[0] = null;
			readCnt(new onReceiveReadCntListenerAnonymousInnerClass(this, returnBytes, semaphore));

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

			if (!isSemaphore)
			{
				throw new CardNoResponseException(CAR_NO_RESPONSE);
			}

			return returnBytes[0];
		}

		/// <summary>
		/// Sends {0x1B, p0, p1, p2, p3}. A password of any other length than 4 is not sent:
		/// listener gets false immediately. The forwarding class passes on only the success flag,
		/// so any reply bytes are dropped.
		/// </summary>
		public virtual void pwdAuth(byte[] password, Ultralight.onReceivePwdAuthListener listener)
		{
			mOnReceivePwdAuthListener = listener;
			if (password.Length != 4)
			{
				if (mOnReceivePwdAuthListener != null)
				{
					mOnReceivePwdAuthListener.onReceivePwdAuth(false);
				}
			}
			else
			{
				byte[] bytCmd = new byte[] { UL_PWD_AUTH_CMD, password[0], password[1], password[2], password[3] };
				deviceManager.requestRfmUltralightCmd(bytCmd, new onReceiveRfmUltralightCmdListenerAnonymousInnerClass6(this));
			}
		}

		/// <summary>
		/// Blocking pwdAuth. Returns the result of the card's reply or of the length check, and
		/// throws only when no reply arrives in time. A wrong length releases the semaphore before
		/// the wait, so the call returns false at once.
		/// </summary>
		public virtual bool pwdAuth(byte[] password)
		{
			bool[] isCmdRunSucFlag = new bool[1];
			System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);
			pwdAuth(password, new onReceivePwdAuthListenerAnonymousInnerClass(this, isCmdRunSucFlag, semaphore));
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

			if (!isSemaphore)
			{
				throw new CardNoResponseException(CAR_NO_RESPONSE);
			}
			return isCmdRunSucFlag[0];
		}

		/// <summary>
		/// Sends cmdByte unchanged as a raw frame. Listener receives only the reply bytes, with no
		/// success flag.
		/// </summary>
		public virtual void cmd(byte[] cmdByte, Ultralight.onReceiveCmdListener listener)
		{
			mOnReceiveCmdListener = listener;
			deviceManager.requestRfmUltralightCmd(cmdByte, new onReceiveRfmUltralightCmdListenerAnonymousInnerClass7(this));
		}

		/// <summary>
		/// Blocking raw exchange: sends data unchanged and returns the reply, throwing on timeout
		/// or failure. Its capturing listener goes straight to the device manager, so it uses no
		/// listener slot and does not disturb a pending cmd call.
		/// </summary>
		public virtual byte[] transceive(byte[] data)
		{
			byte[][] returnBytes = new byte[][] { new byte[1] };
			bool[] isCmdRunSucFlag = new bool[1];
			System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);
			returnBytes[0] = null;
			deviceManager.requestRfmUltralightCmd(data, new onReceiveRfmUltralightCmdListenerAnonymousInnerClass8(this, returnBytes, isCmdRunSucFlag, semaphore));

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

			if (!isSemaphore)
			{
				throw new CardNoResponseException(CAR_NO_RESPONSE);
			}
			if (!isCmdRunSucFlag[0])
			{
				throw new CardNoResponseException(CAR_RUN_CMD_FAIL);
			}
			return returnBytes[0];
		}

		/// <summary>
		/// Forwards GET_VERSION replies to whatever mOnReceiveGetVersionListener holds when the
		/// reply arrives. The other numbered forwarding classes do the same for their own slots.
		/// </summary>
		private class onReceiveRfmUltralightCmdListenerAnonymousInnerClass : alvitia.nfc.DeviceManager.DeviceManager.onReceiveRfmUltralightCmdListener
		{
			private readonly Ultralight outerInstance;

			public onReceiveRfmUltralightCmdListenerAnonymousInnerClass(Ultralight outerInstance)
			{
				this.outerInstance = outerInstance;
			}

			public void onReceiveRfmUltralightCmd(bool isCmdRunSuc, byte[] bytUlRtnData)
			{
				if (outerInstance.mOnReceiveGetVersionListener != null)
				{
					outerInstance.mOnReceiveGetVersionListener.onReceiveGetVersion(isCmdRunSuc, bytUlRtnData);
				}
			}
		}

		/// <summary>
		/// Capturing listener for Version: writes the result into the shared holders, then releases
		/// the semaphore. The same pattern is repeated below for read, fastRead, long read and
		/// transceive.
		/// </summary>
		private class onReceiveGetVersionListenerAnonymousInnerClass : onReceiveGetVersionListener
		{
			private readonly Ultralight outerInstance;

			private byte[][] returnBytes;
			private bool[] isCmdRunSucFlag;
			private System.Threading.Semaphore semaphore;

			public onReceiveGetVersionListenerAnonymousInnerClass(Ultralight outerInstance, byte[][] returnBytes, bool[] isCmdRunSucFlag, System.Threading.Semaphore semaphore)
			{
				this.outerInstance = outerInstance;
				this.returnBytes = returnBytes;
				this.isCmdRunSucFlag = isCmdRunSucFlag;
				this.semaphore = semaphore;
			}

			public void onReceiveGetVersion(bool isCmdRunSuc, byte[] bytApduRtnData)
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
				// Release comes only after both holders are set, so the waiting thread is woken
				// with the final values in place.
				semaphore.Release();
			}
		}

		/// <summary>
		/// Forwards READ replies to mOnReceiveReadListener, with the flag and bytes unchanged.
		/// </summary>
		private class onReceiveRfmUltralightCmdListenerAnonymousInnerClass2 : alvitia.nfc.DeviceManager.DeviceManager.onReceiveRfmUltralightCmdListener
		{
			private readonly Ultralight outerInstance;

			public onReceiveRfmUltralightCmdListenerAnonymousInnerClass2(Ultralight outerInstance)
			{
				this.outerInstance = outerInstance;
			}

			public void onReceiveRfmUltralightCmd(bool isCmdRunSuc, byte[] bytUlRtnData)
			{
				if (outerInstance.mOnReceiveReadListener != null)
				{
					outerInstance.mOnReceiveReadListener.onReceiveRead(isCmdRunSuc, bytUlRtnData);
				}
			}
		}

		/// <summary>
		/// Capturing listener for read(byte).
		/// </summary>
		private class onReceiveReadListenerAnonymousInnerClass : onReceiveReadListener
		{
			private readonly Ultralight outerInstance;

			private byte[][] returnBytes;
			private bool[] isCmdRunSucFlag;
			private System.Threading.Semaphore semaphore;

			public onReceiveReadListenerAnonymousInnerClass(Ultralight outerInstance, byte[][] returnBytes, bool[] isCmdRunSucFlag, System.Threading.Semaphore semaphore)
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
		/// Forwards FAST_READ replies to mOnReceiveFastReadListener.
		/// </summary>
		private class onReceiveRfmUltralightCmdListenerAnonymousInnerClass3 : alvitia.nfc.DeviceManager.DeviceManager.onReceiveRfmUltralightCmdListener
		{
			private readonly Ultralight outerInstance;

			public onReceiveRfmUltralightCmdListenerAnonymousInnerClass3(Ultralight outerInstance)
			{
				this.outerInstance = outerInstance;
			}

			public void onReceiveRfmUltralightCmd(bool isCmdRunSuc, byte[] bytUlRtnData)
			{
				if (outerInstance.mOnReceiveFastReadListener != null)
				{
					outerInstance.mOnReceiveFastReadListener.onReceiveFastRead(isCmdRunSuc, bytUlRtnData);
				}
			}
		}

		/// <summary>
		/// Capturing listener for fastRead(byte, byte). It also receives the local false and null
		/// for an inverted range.
		/// </summary>
		private class onReceiveFastReadListenerAnonymousInnerClass : onReceiveFastReadListener
		{
			private readonly Ultralight outerInstance;

			private byte[][] returnBytes;
			private bool[] isCmdRunSucFlag;
			private System.Threading.Semaphore semaphore;

			public onReceiveFastReadListenerAnonymousInnerClass(Ultralight outerInstance, byte[][] returnBytes, bool[] isCmdRunSucFlag, System.Threading.Semaphore semaphore)
			{
				this.outerInstance = outerInstance;
				this.returnBytes = returnBytes;
				this.isCmdRunSucFlag = isCmdRunSucFlag;
				this.semaphore = semaphore;
			}

			public void onReceiveFastRead(bool isCmdRunSuc, byte[] bytApduRtnData)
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
		/// Capturing listener for longReadSingle, called by the device manager directly rather than
		/// through a slot.
		/// </summary>
		private class onReceiveUlLongReadListenerAnonymousInnerClass : alvitia.nfc.DeviceManager.DeviceManager.onReceiveUlLongReadListener
		{
			private readonly Ultralight outerInstance;

			private byte[][] returnBytes;
			private bool[] isCmdRunSucFlag;
			private System.Threading.Semaphore semaphore;

			public onReceiveUlLongReadListenerAnonymousInnerClass(Ultralight outerInstance, byte[][] returnBytes, bool[] isCmdRunSucFlag, System.Threading.Semaphore semaphore)
			{
				this.outerInstance = outerInstance;
				this.returnBytes = returnBytes;
				this.isCmdRunSucFlag = isCmdRunSucFlag;
				this.semaphore = semaphore;
			}

			public void onReceiveUlLongRead(bool isCmdRunSuc, byte[] bytApduRtnData)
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
		/// Forwards WRITE replies, including the reply bytes, to mOnReceiveWriteListener.
		/// </summary>
		private class onReceiveRfmUltralightCmdListenerAnonymousInnerClass4 : alvitia.nfc.DeviceManager.DeviceManager.onReceiveRfmUltralightCmdListener
		{
			private readonly Ultralight outerInstance;

			public onReceiveRfmUltralightCmdListenerAnonymousInnerClass4(Ultralight outerInstance)
			{
				this.outerInstance = outerInstance;
			}

			public void onReceiveRfmUltralightCmd(bool isCmdRunSuc, byte[] bytUlRtnData)
			{
				if (outerInstance.mOnReceiveWriteListener != null)
				{
					outerInstance.mOnReceiveWriteListener.onReceiveWrite(isCmdRunSuc, bytUlRtnData);
				}
			}
		}

		/// <summary>
		/// Capturing listener for write(byte, byte[]): it keeps the success flag and ignores the
		/// returned bytes.
		/// </summary>
		private class onReceiveWriteListenerAnonymousInnerClass : onReceiveWriteListener
		{
			private readonly Ultralight outerInstance;

			private bool[] isCmdRunSucFlag;
			private System.Threading.Semaphore semaphore;

			public onReceiveWriteListenerAnonymousInnerClass(Ultralight outerInstance, bool[] isCmdRunSucFlag, System.Threading.Semaphore semaphore)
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
		/// Capturing listener for longWriteSingle, called by the device manager directly.
		/// </summary>
		private class onReceiveUlLongWriteListenerAnonymousInnerClass : alvitia.nfc.DeviceManager.DeviceManager.onReceiveUlLongWriteListener
		{
			private readonly Ultralight outerInstance;

			private bool[] isCmdRunSucFlag;
			private System.Threading.Semaphore semaphore;

			public onReceiveUlLongWriteListenerAnonymousInnerClass(Ultralight outerInstance, bool[] isCmdRunSucFlag, System.Threading.Semaphore semaphore)
			{
				this.outerInstance = outerInstance;
				this.isCmdRunSucFlag = isCmdRunSucFlag;
				this.semaphore = semaphore;
			}

			public void onReceiveUlLongWrite(bool isCmdRunSuc)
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
		/// Forwards READ_CNT replies to mOnReceiveReadCntListener.
		/// </summary>
		private class onReceiveRfmUltralightCmdListenerAnonymousInnerClass5 : alvitia.nfc.DeviceManager.DeviceManager.onReceiveRfmUltralightCmdListener
		{
			private readonly Ultralight outerInstance;

			public onReceiveRfmUltralightCmdListenerAnonymousInnerClass5(Ultralight outerInstance)
			{
				this.outerInstance = outerInstance;
			}

			public void onReceiveRfmUltralightCmd(bool isCmdRunSuc, byte[] bytUlRtnData)
			{
				if (outerInstance.mOnReceiveReadCntListener != null)
				{
					// isCmdRunSuc is not passed on; a failed reply reaches the listener only as
					// its bytes.
					outerInstance.mOnReceiveReadCntListener.onReceiveReadCnt(bytUlRtnData);
				}
			}
		}

		/// <summary>
		/// Capturing listener for readCnt(). It has no flag holder, so readCnt() cannot tell a
		/// failed reply from a successful one.
		/// </summary>
		private class onReceiveReadCntListenerAnonymousInnerClass : onReceiveReadCntListener
		{
			private readonly Ultralight outerInstance;

			private byte[][] returnBytes;
			private System.Threading.Semaphore semaphore;

			public onReceiveReadCntListenerAnonymousInnerClass(Ultralight outerInstance, byte[][] returnBytes, System.Threading.Semaphore semaphore)
			{
				this.outerInstance = outerInstance;
				this.returnBytes = returnBytes;
				this.semaphore = semaphore;
			}

			public void onReceiveReadCnt(byte[] bytApduRtnData)
			{
				returnBytes[0] = bytApduRtnData;
				semaphore.Release();
			}
		}

		/// <summary>
		/// Forwards PWD_AUTH replies to mOnReceivePwdAuthListener.
		/// </summary>
		private class onReceiveRfmUltralightCmdListenerAnonymousInnerClass6 : alvitia.nfc.DeviceManager.DeviceManager.onReceiveRfmUltralightCmdListener
		{
			private readonly Ultralight outerInstance;

			public onReceiveRfmUltralightCmdListenerAnonymousInnerClass6(Ultralight outerInstance)
			{
				this.outerInstance = outerInstance;
			}

			public void onReceiveRfmUltralightCmd(bool isCmdRunSuc, byte[] bytUlRtnData)
			{
				if (outerInstance.mOnReceivePwdAuthListener != null)
				{
					// The reply bytes are dropped here; only the success flag reaches the
					// listener.
					outerInstance.mOnReceivePwdAuthListener.onReceivePwdAuth(isCmdRunSuc);
				}
			}
		}

		/// <summary>
		/// Capturing listener for pwdAuth(byte[]); it also receives the local false for a wrong
		/// password length.
		/// </summary>
		private class onReceivePwdAuthListenerAnonymousInnerClass : onReceivePwdAuthListener
		{
			private readonly Ultralight outerInstance;

			private bool[] isCmdRunSucFlag;
			private System.Threading.Semaphore semaphore;

			public onReceivePwdAuthListenerAnonymousInnerClass(Ultralight outerInstance, bool[] isCmdRunSucFlag, System.Threading.Semaphore semaphore)
			{
				this.outerInstance = outerInstance;
				this.isCmdRunSucFlag = isCmdRunSucFlag;
				this.semaphore = semaphore;
			}

			public void onReceivePwdAuth(bool isCmdRunSuc)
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
		/// Forwards raw cmd replies to mOnReceiveCmdListener, bytes only.
		/// </summary>
		private class onReceiveRfmUltralightCmdListenerAnonymousInnerClass7 : alvitia.nfc.DeviceManager.DeviceManager.onReceiveRfmUltralightCmdListener
		{
			private readonly Ultralight outerInstance;

			public onReceiveRfmUltralightCmdListenerAnonymousInnerClass7(Ultralight outerInstance)
			{
				this.outerInstance = outerInstance;
			}

			public void onReceiveRfmUltralightCmd(bool isCmdRunSuc, byte[] bytUlRtnData)
			{
				if (outerInstance.mOnReceiveCmdListener != null)
				{
					// The success flag is not passed on.
					outerInstance.mOnReceiveCmdListener.onReceiveCmd(bytUlRtnData);
				}
			}
		}

		/// <summary>
		/// Capturing listener for transceive, handed straight to the device manager rather than
		/// stored in a slot.
		/// </summary>
		private class onReceiveRfmUltralightCmdListenerAnonymousInnerClass8 : alvitia.nfc.DeviceManager.DeviceManager.onReceiveRfmUltralightCmdListener
		{
			private readonly Ultralight outerInstance;

			private byte[][] returnBytes;
			private bool[] isCmdRunSucFlag;
			private System.Threading.Semaphore semaphore;

			public onReceiveRfmUltralightCmdListenerAnonymousInnerClass8(Ultralight outerInstance, byte[][] returnBytes, bool[] isCmdRunSucFlag, System.Threading.Semaphore semaphore)
			{
				this.outerInstance = outerInstance;
				this.returnBytes = returnBytes;
				this.isCmdRunSucFlag = isCmdRunSucFlag;
				this.semaphore = semaphore;
			}

			public void onReceiveRfmUltralightCmd(bool isCmdRunSuc, byte[] bytUlRtnData)
			{
				if (isCmdRunSuc)
				{
					returnBytes[0] = bytUlRtnData;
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
		/// Callback for cmd: gets the reply bytes only.
		/// </summary>
		public interface onReceiveCmdListener
		{
			void onReceiveCmd(byte[] returnBytes);
		}

		/// <summary>
		/// Callback for fastRead. isSuc is false with null bytes when the range is refused locally.
		/// </summary>
		public interface onReceiveFastReadListener
		{
			void onReceiveFastRead(bool isSuc, byte[] returnBytes);
		}

		/// <summary>
		/// Callback for getVersion, with the device manager's flag and bytes.
		/// </summary>
		public interface onReceiveGetVersionListener
		{
			void onReceiveGetVersion(bool isSuc, byte[] returnBytes);
		}

		/// <summary>
		/// Callback for pwdAuth: success flag only.
		/// </summary>
		public interface onReceivePwdAuthListener
		{
			void onReceivePwdAuth(bool isSuc);
		}

		/// <summary>
		/// Callback for readCnt: reply bytes only, with no flag.
		/// </summary>
		public interface onReceiveReadCntListener
		{
			void onReceiveReadCnt(byte[] returnBytes);
		}

		/// <summary>
		/// Callback for read(byte, listener).
		/// </summary>
		public interface onReceiveReadListener
		{
			void onReceiveRead(bool isSuc, byte[] returnBytes);
		}

		/// <summary>
		/// Callback for write; the blocking write ignores the bytes.
		/// </summary>
		public interface onReceiveWriteListener
		{
			void onReceiveWrite(bool isSuc, byte[] returnBytes);
		}
	}
}
