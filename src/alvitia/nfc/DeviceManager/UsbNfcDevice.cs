/*
 * Turns the callback-based requests of the DeviceManager base class into blocking calls for a USB
 * NFC reader. Each command method creates a one-slot array as a result box and a Semaphore that
 * starts at 0 with a maximum of 1. It hands both to a private listener class and issues the
 * matching base request. The listener writes the device's answer into the box and then releases
 * the semaphore. The caller waits on it, for DEVICE_NO_RESPONSE_TIME or, in OTACmd, the caller's
 * timeout, and throws DeviceNoResponseException if nothing arrives; only OTACmd also takes a lock.
 */
using System;
using System.Threading;
using alvitia.nfc.DKException;

namespace alvitia.nfc.DeviceManager
{
    public class UsbNfcDevice : DeviceManager
    {
        /// <summary>
        /// Milliseconds each command waits for its listener before reporting no response; OTACmd
        /// alone takes its wait from the caller. As an internal const, the value is compiled into
        /// any caller in the same assembly that reads it.
        /// </summary>
        internal const int DEVICE_NO_RESPONSE_TIME = 200;

        public UsbNfcDevice() : base()
        {

        }

        /// <summary>
        /// Only forwards to destroy(), so a subclass that overrides destroy also changes what close
        /// does.
        /// </summary>
        public void close()
        {
            this.destroy();
        }

        public virtual void destroy()
        {
            // Shuts down in a fixed order: the USB HID manager, then DKCloudID, then the base
            // class's own release. An exception from an earlier step skips the later ones.
            usbHidManager.close();
            DKCloudID.DKCloudID.Close();
            base.release();
        }

		/// <summary>
		/// Read-only view of the base class's autoSearchCardFlag; nothing in this class writes it,
		/// so startAutoSearchCard and stoptAutoSearchCard do not update it here.
		/// </summary>
		public virtual bool AutoSearchCard
		{
			get
			{
				return this.autoSearchCardFlag;
			}
		}

        /// <summary>
        /// 获取匹配器的电池电压
        /// </summary>
        /// <returns></returns>
        public virtual double getDeviceBatteryVoltage()
        {
            // Because the listener writes this slot before it releases the semaphore, a successful
            // wait always returns the device's value and never the 0.0 default.
            double[] returnVoltage = new double[1];
			// No permits at the start and at most one, so WaitOne blocks until the listener's
			// single Release.
			Semaphore semaphore = new Semaphore(0, 1);
            base.requestBatteryVoltageDevice(new onReceiveBatteryVoltageDeviceListenerAnonymousInnerClass(this, returnVoltage, semaphore));
            bool isRcvSam;
            try
            {
				// Returns false if no Release comes within DEVICE_NO_RESPONSE_TIME. A callback
				// that arrives after that writes into an array that this method no longer reads.
				isRcvSam = semaphore.WaitOne(DEVICE_NO_RESPONSE_TIME);
            }
            catch (Exception e)
            {
                // Any exception from the wait is logged and becomes the same no-response error as
                // a timeout, so callers see one exception type for both cases.
                alvitia.DKLog.Log.e(e.StackTrace);
                throw new DeviceNoResponseException("设备无响应");
            }
            if (!isRcvSam)
            {
                throw new DeviceNoResponseException("设备无响应");
            }
            return returnVoltage[0];
        }

        /// <summary>
        /// Connects the base class's voltage callback to the caller blocked in
        /// getDeviceBatteryVoltage, through the result array and semaphore it was given.
        /// </summary>
        private class onReceiveBatteryVoltageDeviceListenerAnonymousInnerClass : DeviceManager.onReceiveBatteryVoltageDeviceListener
        {
            private readonly UsbNfcDevice outerInstance;

            private double[] returnVoltage;
            private Semaphore semaphore;

            public onReceiveBatteryVoltageDeviceListenerAnonymousInnerClass(UsbNfcDevice outerInstance, double[] returnVoltage, Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.returnVoltage = returnVoltage;
                this.semaphore = semaphore;
            }

            public void onReceiveBatteryVoltageDevice(double voltage)
            {
                // Must come before Release so the woken caller reads the stored voltage.
                returnVoltage[0] = voltage;
                semaphore.Release();
            }
        }

        /// <summary>
        /// 获取匹配器的固件版本
        /// </summary>
        /// <returns></returns>
        public virtual byte getDeviceVersions()
        {
            // Same blocking pattern as getDeviceBatteryVoltage; the firmware version comes back as
            // a single byte.
            byte[] returnBytes = new byte[1];
			Semaphore semaphore = new Semaphore(0, 1);
            base.requestVersionsDevice(new onReceiveVersionsDeviceListenerAnonymousInnerClass(this, returnBytes, semaphore));
            bool isRcvSam;
            try
            {
				isRcvSam = semaphore.WaitOne(DEVICE_NO_RESPONSE_TIME);
            }
            catch (Exception e)
            {
                alvitia.DKLog.Log.e(e.StackTrace);
                throw new DeviceNoResponseException("设备无响应");
            }
            if (!isRcvSam)
            {
                throw new DeviceNoResponseException("设备无响应");
            }
            return returnBytes[0];
        }


        /// <summary>
        /// Writes the version byte into the caller's box and then wakes the caller in
        /// getDeviceVersions.
        /// </summary>
        private class onReceiveVersionsDeviceListenerAnonymousInnerClass : DeviceManager.onReceiveVersionsDeviceListener
        {
            private readonly UsbNfcDevice outerInstance;

            private byte[] returnBytes;
            private Semaphore semaphore;

            public onReceiveVersionsDeviceListenerAnonymousInnerClass(UsbNfcDevice outerInstance, byte[] returnBytes, Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.returnBytes = returnBytes;
                this.semaphore = semaphore;
            }

            public void onReceiveVersionsDevice(byte versions)
            {
                returnBytes[0] = versions;
                this.semaphore.Release();
            }
        }

        /// <summary>
        /// 关闭指示灯和蜂鸣器
        /// </summary>
        /// <param name="onDelayMs">开启时间</param>
        /// <param name="offDelayMs">关闭时间</param>
        /// <param name="n">开关次数</param>
        public virtual bool closeBeep(int onDelayMs, int offDelayMs, int n)
        {
            bool[] isCmdRunSucFlag = new bool[1];
			Semaphore semaphore = new Semaphore(0, 1);
            // Uses the same request as openBeep, with on time, off time and count all set to 0.
            // The onDelayMs, offDelayMs and n arguments are not forwarded.
            base.requestOpenBeep(0, 0, 0, new onReceiveOpenBeepCmdListenerAnonymousInnerClass(this, isCmdRunSucFlag, semaphore));
            bool isRcvSam;
            try
            {
				isRcvSam = semaphore.WaitOne(DEVICE_NO_RESPONSE_TIME);
            }
            catch (Exception e)
            {
                DKLog.Log.e(e.StackTrace);
                throw new DeviceNoResponseException("设备无响应");
            }
            if (!isRcvSam)
            {
                throw new DeviceNoResponseException("设备无响应");
            }
            // True only when the listener reported success; a timeout never reaches this line
            // because it throws first.
            return isCmdRunSucFlag[0];
        }


        /// <summary>
        /// Used only by closeBeep; openBeep has its own listener,
        /// onReceiveOpenBeepCmdListenerAnonymousInnerClass2, with the same behaviour.
        /// </summary>
        private class onReceiveOpenBeepCmdListenerAnonymousInnerClass : DeviceManager.onReceiveOpenBeepCmdListener
        {
            private readonly UsbNfcDevice outerInstance;

            private bool[] isCmdRunSucFlag;
            private Semaphore semaphore;

            public onReceiveOpenBeepCmdListenerAnonymousInnerClass(UsbNfcDevice outerInstance, bool[] isCmdRunSucFlag, Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }

            /// <summary>
            /// The if/else stores the same value as isSuc. Either way the flag is set before
            /// Release, so the caller reads the final value.
            /// </summary>
            public void onReceiveOpenBeepCmd(bool isSuc)
            {
                if (isSuc)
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
        /// 打开指示灯和蜂鸣器
        /// </summary>
        /// <param name="onDelayMs">开启时间</param>
        /// <param name="offDelayMs">关闭时间</param>
        /// <param name="n">开关次数</param>
        public virtual bool openBeep(int onDelayMs, int offDelayMs, int n)
        {
            bool[] isCmdRunSucFlag = new bool[1];
			Semaphore semaphore = new Semaphore(0, 1);
            // Passes the caller's on time, off time and count straight to the base request; no
            // range check is made here.
            base.requestOpenBeep(onDelayMs, offDelayMs, n, new onReceiveOpenBeepCmdListenerAnonymousInnerClass2(this, isCmdRunSucFlag, semaphore));
            bool isRcvSam;
            try
            {
				isRcvSam = semaphore.WaitOne(DEVICE_NO_RESPONSE_TIME);
            }
            catch (Exception e)
            {
                DKLog.Log.e(e.StackTrace);
                throw new DeviceNoResponseException("设备无响应");
            }
            if (!isRcvSam)
            {
                throw new DeviceNoResponseException("设备无响应");
            }
            // Reports the device's success flag for the beep command; a missing reply throws
            // rather than returning false.
            return isCmdRunSucFlag[0];
        }


        /// <summary>
        /// Behaves the same as onReceiveOpenBeepCmdListenerAnonymousInnerClass, but is only ever
        /// constructed by openBeep.
        /// </summary>
        private class onReceiveOpenBeepCmdListenerAnonymousInnerClass2 : DeviceManager.onReceiveOpenBeepCmdListener
        {
            private readonly UsbNfcDevice outerInstance;

            private bool[] isCmdRunSucFlag;
            private Semaphore semaphore;

            public onReceiveOpenBeepCmdListenerAnonymousInnerClass2(UsbNfcDevice outerInstance, bool[] isCmdRunSucFlag, Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }


            public void onReceiveOpenBeepCmd(bool isSuc)
            {
                if (isSuc)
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
        /// 开启匹配器自动找卡
        /// </summary>
        /// <param name="delayMs">延时时间 单位：10毫秒</param>
        /// <param name="bytCardType">自动寻到的卡类型 0：不限类型 1：只寻MifareOne类型 2：只寻非MifareOne类型</param>
        public virtual bool startAutoSearchCard(byte delayMs, byte bytCardType)
        {
            bool[] isCmdRunSucFlag = new bool[1];
			Semaphore semaphore = new Semaphore(0, 1);
            // delayMs is divided by 10 with integer division. For example, 50 becomes 5, 55 also
            // becomes 5, and any value below 10 becomes 0.
            // bytCardType is passed unchanged: 0 means any card, 1 means MifareOne only, 2 means
            // non-MifareOne only.
            base.requestRfmAutoSearchCard(true, (byte)(delayMs / 10), bytCardType, new onReceiveAutoSearchCardListenerAnonymousInnerClass(this, isCmdRunSucFlag, semaphore));
            bool isRcvSam;
            try
            {
				// Same 200 ms limit as the other commands, whatever delay was requested for the
				// search itself.
				isRcvSam = semaphore.WaitOne(DEVICE_NO_RESPONSE_TIME);
            }
            catch (Exception e)
            {
                DKLog.Log.e(e.StackTrace);
                throw new DeviceNoResponseException("设备无响应");
            }
            if (!isRcvSam)
            {
                throw new DeviceNoResponseException("设备无响应");
            }
            // Returns the success flag the listener reported for this request.
            return isCmdRunSucFlag[0];
        }


        /// <summary>
        /// Records the success flag for startAutoSearchCard and then releases its semaphore.
        /// </summary>
        private class onReceiveAutoSearchCardListenerAnonymousInnerClass : DeviceManager.onReceiveAutoSearchCardListener
        {
            private readonly UsbNfcDevice outerInstance;

            private bool[] isCmdRunSucFlag;
            private Semaphore semaphore;

            public onReceiveAutoSearchCardListenerAnonymousInnerClass(UsbNfcDevice outerInstance, bool[] isCmdRunSucFlag, Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }

            /// <summary>
            /// Sets the flag before Release so startAutoSearchCard never reads a stale value.
            /// </summary>
            public void onReceiveAutoSearchCard(bool isSuc)
            {
                if (isSuc)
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
        /// 关闭匹配器自动找卡
        /// </summary>
        public virtual bool stoptAutoSearchCard()
        {
            bool[] isCmdRunSucFlag = new bool[1];
			Semaphore semaphore = new Semaphore(0, 1);
            // Sends false to switch auto search off. The delay and card type passed with it are
            // fixed values, not caller input.
            base.requestRfmAutoSearchCard(false, 100, 0, new onReceiveAutoSearchCardListenerAnonymousInnerClass2(this, isCmdRunSucFlag, semaphore));
            bool isRcvSam;
            try
            {
				isRcvSam = semaphore.WaitOne(DEVICE_NO_RESPONSE_TIME);
            }
            catch (Exception e)
            {
                DKLog.Log.e(e.StackTrace);
                throw new DeviceNoResponseException("设备无响应");
            }
            if (!isRcvSam)
            {
                throw new DeviceNoResponseException("设备无响应");
            }
            return !isCmdRunSucFlag[0];
        }


        /// <summary>
        /// Behaves the same as onReceiveAutoSearchCardListenerAnonymousInnerClass, but is
        /// constructed only by stoptAutoSearchCard.
        /// </summary>
        private class onReceiveAutoSearchCardListenerAnonymousInnerClass2 : DeviceManager.onReceiveAutoSearchCardListener
        {
            private readonly UsbNfcDevice outerInstance;

            private bool[] isCmdRunSucFlag;
            private Semaphore semaphore;

            public onReceiveAutoSearchCardListenerAnonymousInnerClass2(UsbNfcDevice outerInstance, bool[] isCmdRunSucFlag, Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }

            public void onReceiveAutoSearchCard(bool isSuc)
            {
                if (isSuc)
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
        /// 关闭射频场
        /// </summary>
        public virtual bool closeRf()
        {
            bool[] isCmdRunSucFlag = new bool[1];
			Semaphore semaphore = new Semaphore(0, 1);
            // Sends the RF close request; the listener records the device's result and wakes this
            // thread.
            base.requestRfmClose(new onReceiveRfmCloseListenerAnonymousInnerClass(this, isCmdRunSucFlag, semaphore));
            bool isRcvSam;
            try
            {
				isRcvSam = semaphore.WaitOne(DEVICE_NO_RESPONSE_TIME);
            }
            catch (Exception e)
            {
                DKLog.Log.e(e.StackTrace);
                throw new DeviceNoResponseException("设备无响应");
            }
            if (!isRcvSam)
            {
                throw new DeviceNoResponseException("设备无响应");
            }
            // Returns the flag stored by the listener: true when the RF field was closed.
            return isCmdRunSucFlag[0];
        }


        /// <summary>
        /// Stores the RF-close result for closeRf and then releases its semaphore.
        /// </summary>
        private class onReceiveRfmCloseListenerAnonymousInnerClass : DeviceManager.onReceiveRfmCloseListener
        {
            private readonly UsbNfcDevice outerInstance;

            private bool[] isCmdRunSucFlag;
            private Semaphore semaphore;

            public onReceiveRfmCloseListenerAnonymousInnerClass(UsbNfcDevice outerInstance, bool[] isCmdRunSucFlag, Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }

            /// <summary>
            /// The flag is written before Release, so closeRf reads the device's answer and not the
            /// false default.
            /// </summary>
            public void onReceiveRfmClose(bool isSuc)
            {
                if (isSuc)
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
        /// 向匹配器发送OTA指令
        /// </summary>
        /// <param name="data">发送数据</param>
        /// <param name="timeout">操作超时时间</param>
        /// <returns>成功返回对应数据</returns>
        /// <exception cref="alvitia.nfc.DKException.DeviceNoResponseException">Thrown if device is no response or the command failed.</exception>
        public virtual byte[] OTACmd(byte[] data, int timeout)
        {
            // Locks on the instance, so two OTACmd calls on the same object run one after another.
            // The other commands here do not take this lock and can still run during an OTA step.
            lock (this)
            {
                // The inner array made here is at once replaced by null, so a failed reply leaves
                // the slot null.
                byte[][] returnBytes = new byte[][] {new byte[1]};
                bool[] isCmdRunSucFlag = new bool[1];
                Semaphore semaphore = new Semaphore(0,1);
                returnBytes[0] = null;
                // The wait below uses the caller's timeout, as an update step can take longer than
                // DEVICE_NO_RESPONSE_TIME.
                base.requestOTA(data, new onReceiveGetOTAListenerAnonymousInnerClass(this, returnBytes, isCmdRunSucFlag, semaphore));
                bool isRcvSam;
                try
                {
                    // -1 waits forever. Any other negative timeout makes WaitOne throw
                    // ArgumentOutOfRangeException, which the catch below reports as no response.
                    isRcvSam = semaphore.WaitOne(timeout);
                }
                catch (Exception e)
                {
                    DKLog.Log.e(e.StackTrace);
                    throw new DeviceNoResponseException("设备无响应");
                }
                if (!isRcvSam)
                {
                    throw new DeviceNoResponseException("设备无响应");
                }
                // Unlike the other commands, a device-reported failure is thrown instead of
                // returned, with its own message, so callers can tell it apart from a timeout by
                // the text.
                if (!isCmdRunSucFlag[0])
                {
                    throw new DeviceNoResponseException("指令运行失败");
                }
                return returnBytes[0];
            }
        }


        /// <summary>
        /// Carries both the reply data and a success flag back to OTACmd, unlike the other
        /// listeners, which carry only one value.
        /// </summary>
        private class onReceiveGetOTAListenerAnonymousInnerClass : DeviceManager.onReceiveGetOTAListener
        {
            private readonly UsbNfcDevice outerInstance;

            private byte[][] returnBytes;
            private bool[] isCmdRunSucFlag;
            private Semaphore semaphore;

            public onReceiveGetOTAListenerAnonymousInnerClass(UsbNfcDevice outerInstance, byte[][] returnBytes, bool[] isCmdRunSucFlag, Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.returnBytes = returnBytes;
                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }

            /// <summary>
            /// On success the reply array reference is stored as it is; on failure the data is
            /// reset to null and the flag to false before the caller wakes.
            /// </summary>
            public void onReceiveGetOTA(bool isCmdRunSuc, byte[] bytRtnData)
            {
                if (isCmdRunSuc)
                {
                    returnBytes[0] = bytRtnData;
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
        /// 将二代证数据发送到设备
        /// </summary>
        /// <param name="idCardDataBytes">信息数据</param>
        public virtual bool sendIDCardDataToDevice(byte[] idCardDataBytes)
        {
            bool[] isCmdRunSucFlag = new bool[1];
			Semaphore semaphore = new Semaphore(0, 1);
            // Hands the ID card bytes to base.sendPacp. The wait covers only the device's
            // acknowledgement, so it must come within DEVICE_NO_RESPONSE_TIME however large the
            // data is.
            base.sendPacp(idCardDataBytes, new onReceivePcapListenerAnonymousInnerClass(this, isCmdRunSucFlag, semaphore));
            bool isRcvSam;
            try
            {
				isRcvSam = semaphore.WaitOne(DEVICE_NO_RESPONSE_TIME);
            }
            catch (Exception e)
            {
                DKLog.Log.e(e.StackTrace);
                throw new DeviceNoResponseException("设备无响应");
            }
            if (!isRcvSam)
            {
                throw new DeviceNoResponseException("设备无响应");
            }
            // True only when the device acknowledged the data; silence throws
            // DeviceNoResponseException instead.
            return isCmdRunSucFlag[0];
        }


        /// <summary>
        /// Records the acknowledgement for sendIDCardDataToDevice and then releases its semaphore.
        /// </summary>
        private class onReceivePcapListenerAnonymousInnerClass : DeviceManager.onReceivePcapListener
        {
            private readonly UsbNfcDevice outerInstance;

            private bool[] isCmdRunSucFlag;
            private Semaphore semaphore;

            public onReceivePcapListenerAnonymousInnerClass(UsbNfcDevice outerInstance, bool[] isCmdRunSucFlag, Semaphore semaphore)
            {
                this.outerInstance = outerInstance;
                this.isCmdRunSucFlag = isCmdRunSucFlag;
                this.semaphore = semaphore;
            }

            /// <summary>
            /// The flag is stored before Release, so the waiting sender reads the device's answer.
            /// </summary>
            public void onReceivePcap(bool isSuc)
            {
                if (isSuc)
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
    }
}
