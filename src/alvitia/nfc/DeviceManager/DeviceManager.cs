/*
 * Drives an NFC card reader over USB HID. Request methods build command frames through
 * ComByteManager and send them with DKUsbHidManager. Incoming bytes take the reverse path:
 * DKUsbHidManager calls DataReceived, which feeds ComByteManager, which calls
 * comByteManagerCallback. That callback picks a branch from the command code ComByteManager
 * reports and passes the payload to the listener field stored by the matching request method, and
 * for some replies also to the DeviceManagerCallback set through CallBack. A search-card reply
 * rebuilds the card fields that getCard returns, while an ISO14443-B reply instead starts a
 * background identity-card read guarded by a semaphore and a lock on the instance. There is one
 * listener field per command, so every request that takes a listener replaces the previous one,
 * and the overloads without a listener reuse whichever was stored last.
 */
using alvitia.DKLog;
using alvitia.nfc.Card;
using alvitia.nfc.DKCloudID;
using alvitia.nfc.DKException;
using alvitia.nfc.UsbHidManager;
using System;
using System.Threading;

namespace alvitia.nfc.DeviceManager
{
    /// <summary>
    /// Single entry point for the reader. It owns the USB HID manager and the byte protocol
    /// manager, keeps the objects for the last detected card, and fans replies out to listeners.
    /// The constructor both builds the USB side and calls its Initial method, so creating an
    /// instance is enough to begin device handling.
    /// </summary>
    public class DeviceManager
    {
        /// <summary>
        /// Tag passed to the log call in startDkcloudid.
        /// </summary>
        private const string TAG = "DeviceManager";

        /*    定义各个回调       */
        public interface onReceiveConnectionStatusListener
        {
            /// <summary>
            /// Called by ConnectedStatus on each connection change the USB manager reports, with
            /// the value just stored in connectStatus; registering a listener does not trigger a
            /// call by itself.
            /// </summary>
            void onReceiveConnectionStatus(Boolean blnIsConnection);
        }
        public interface onReceiveConnectBtDeviceListener
        {
            void onReceiveConnectBtDevice(Boolean blnIsConnectSuc);
        }
        public interface onReceiveDisConnectDeviceListener
        {
            void onReceiveDisConnectDevice(Boolean blnIsDisConnectDevice);
        }
        public interface onReceiveInitCiphyListener
        {
            void onReceiveInitCiphy(Boolean blnIsInitSuc);
        }
        public interface onReceiveBatteryVoltageDeviceListener
        {
            /// <summary>
            /// Receives the reading from the battery branch, which is the two reply bytes read as a
            /// 16-bit number divided by 100, or 0 when the reply is not exactly two bytes long.
            /// </summary>
            void onReceiveBatteryVoltageDevice(double voltage);
        }
        public interface onReceiveVersionsDeviceListener
        {
            /// <summary>
            /// Receives the only byte of a one-byte version reply, or 0 for a null reply or any
            /// other length.
            /// </summary>
            void onReceiveVersionsDevice(byte versions);
        }
        public interface onReceiveDeviceAuthListener
        {
            void onReceiveDeviceAuth(byte[] authData);
        }
        public interface onReceiveRfnSearchCardListener
        {
            /// <summary>
            /// Called with false, type 0 and null arrays when the search fails or the reply is too
            /// short. Called with false and the reported type for an unrecognised type. Otherwise
            /// it is called with true and the parsed arrays, which are both null for short FeliCa
            /// replies and have a null ATS for 125K. ISO14443-B detections never reach it.
            /// </summary>
            void onReceiveRfnSearchCard(Boolean blnIsSus, int cardType, byte[] bytCardSn, byte[] bytCarATS);
        }
        public interface onReceiveRfmSentApduCmdListener
        {
            /// <summary>
            /// isCmdRunSuc is the isSuc flag that ComByteManager passed to comByteManagerCallback;
            /// the DeviceManagerCallback form of this event receives only the bytes.
            /// </summary>
            void onReceiveRfmSentApduCmd(Boolean isCmdRunSuc, byte[] bytApduRtnData);
        }
        public interface onReceiveRfmSentBpduCmdListener
        {
            void onReceiveRfmSentBpduCmd(Boolean isCmdRunSuc, byte[] bytBpduRtnData);
        }
        public interface onReceiveRfmCloseListener
        {
            void onReceiveRfmClose(Boolean blnIsCloseSuc);
        }
        public interface onReceiveRfmSuicaBalanceListener
        {
            void onReceiveRfmSuicaBalance(Boolean blnIsSuc, byte[] bytBalance);
        }
        public interface onReceiveRfmFelicaReadListener
        {
            void onReceiveRfmFelicaRead(Boolean blnIsReadSuc, byte[] bytBlockData);
        }
        public interface onReceiveRfmFelicaCmdListener
        {
            void onReceiveRfmFelicaCmd(bool isSuc, byte[] returnBytes);
        }
        public interface onReceiveRfmUltralightCmdListener
        {
            void onReceiveRfmUltralightCmd(Boolean isCmdRunSuc, byte[] bytUlRtnData);
        }
        public interface onReceiveRfmMifareAuthListener
        {
            void onReceiveRfmMifareAuth(Boolean isSuc);
        }
        public interface onReceiveRfmMifareDataExchangeListener
        {
            void onReceiveRfmMifareDataExchange(Boolean isSuc, byte[] returnData);
        }
        public interface onReceivePalTestChannelListener
        {
            void onReceivePalTestChannel(byte[] returnData);
        }
        public interface onReceiveOpenBeepCmdListener
        {
            void onReceiveOpenBeepCmd(Boolean isSuc);
        }
        public interface onReceiveRfIso15693ReadSingleBlockListener
        {
            void onReceiveRfIso15693ReadSingleBlock(Boolean isSuc, byte[] returnData);
        }
        public interface onRecevieRfIso15693ReadMultipleBlockListener
        {
            void onRecevieRfIso15693ReadMultipleBlock(Boolean isSuc, byte[] returnData);
        }
        public interface onReceiveRfIso15693WriteSingleBlockListener
        {
            void onReceiveRfIso15693WriteSingleBlock(Boolean isSuc);
        }
        public interface onReceiveRfIso15693WriteMultipleBlockListener
        {
            void onReceiveRfIso15693WriteMultipleBlock(Boolean isSuc);
        }
        public interface onReceiveRfIso15693LockBlockListener
        {
            void onReceiveRfIso15693LockBlock(Boolean isSuc);
        }
        public interface onReceiveRfIso15693CmdListener
        {
            void onReceiveRfIso15693Cmd(Boolean isSuc, byte[] returnData);
        }

        public interface onReceiveAntiLostSwitchListener
        {
            void onReceiveAntiLostSwitch(Boolean isSuc);
        }
        public interface onReceiveButtonEnterListener
        {
            /// <summary>
            /// keyValue is the first byte of the button payload, comparable with
            /// BUTTON_VALUE_SHORT_ENTER and BUTTON_VALUE_LONG_ENTER; an empty or null payload
            /// produces no call.
            /// </summary>
            void onReceiveButtonEnter(byte keyValue);
        }
        public interface onReceiveAndroidFastParamsListener
        {
            void onReceiveAndroidFastParams(bool isSuc);
        }
        public interface onReceivePSamResetListener
        {
            void onReceivePSamReset(Boolean isSuc, byte[] returnData);
        }
        public interface onReceivePSamPowerDownListener
        {
            void onReceivePSamPowerDown(Boolean isSuc);
        }
        public interface onReceivePSamApduListener
        {
            void onReceivePSamApdu(Boolean isSuc, byte[] returnData);
        }

        public interface onReceiveAutoSearchCardListener
        {
            /// <summary>
            /// The same isSuc is written to autoSearchCardFlag before this is called, whether the
            /// request turned auto search on or off.
            /// </summary>
            void onReceiveAutoSearchCard(Boolean isSuc);
        }
        public interface onReceiveChangeBleNameListener
        {
            void onReceiveChangeBleName(Boolean isSuc);
        }

        public interface onReceiveUlLongReadListener
        {
            void onReceiveUlLongRead(Boolean isSuc, byte[] returnData);
        }

        public interface onReceiveUlLongWriteListener
        {
            void onReceiveUlLongWrite(Boolean isSuc);
        }

        public interface onReceiveGetSamVInitDataListener
        {
            void onReceiveGetSamVInitData(bool isSuc, byte[] samVInitData);
        }
        public interface onReceiveGetSamVApduListener
        {
            void onReceiveGetSamVApdu(bool isSuc, byte[] apduBytes);
        }

        public interface onReceiveGetOTAListener
        {
            /// <summary>
            /// Also receives the reply that signals OTA mode; in that case
            /// DeviceManagerCallback.onReceiveOtaMode fires first.
            /// </summary>
            void onReceiveGetOTA(Boolean isSuc, byte[] OTARsp);
        }

        public interface onReceivePcapListener
        {
            void onReceivePcap(Boolean isSuc);
        }


        /**
        * SDK 版本号及修改时间
        */
        public const string SDK_VERSIONS = "v2.1.0 20171111";
        /**
        * 卡片类型:未定义
        */
        public const byte CARD_TYPE_NO_DEFINE = 0;
        /**
        * 卡片类型:CpuCard
        */
        public const byte CARD_TYPE_ISO4443_A = 1;
        /**
        * 卡片类型:SL30xCard
        */
        public const byte CARD_TYPE_ISO4443_B = 2;
        /**
        * 卡片类型:FeliCa
        */
        public const byte CARD_TYPE_FELICA = 3;
        /**
        * 卡片类型:Mifare
        */
        public const byte CARD_TYPE_MIFARE = 4;
        /**
        * 卡片类型:Iso15693Card
        */
        public const byte CARD_TYPE_ISO15693 = 5;
        /**
        * 卡片类型:Mifare UL
        */
        public const byte CARD_TYPE_ULTRALIGHT = 6;
        /**
        * 卡片类型:DESFire
        */
        public const byte CARD_TYPE_DESFire = 7;
        /**
        * 卡片类型:Topaz
        */
        public const byte CARD_TYPE_T1T = 10;
        /**
        * 卡片类型:低频卡
        */
        public const byte CARD_TYPE_125K = 11;

        /**
        * 按键值
        */
        public const byte BUTTON_VALUE_SHORT_ENTER = 0x01;
        /**
        * 按键值
        */
        public const byte BUTTON_VALUE_LONG_ENTER = 0x02;

        /**
        * 卡片
        */
        public CpuCard cpuCard;
        /// <summary>
        /// Like cpuCard, every card field is set to null at the start of each search-card reply,
        /// and then the field for the detected type alone is filled. Ultralight is the exception
        /// and fills both ultralight and ntag21x. Each card object receives this DeviceManager, so
        /// it can issue its own requests through it.
        /// </summary>
        public Iso14443bCard iso14443bCard;
        public DESFire desFire;
        public Iso15693Card iso15693Card;
        public Mifare mifare;
        public Ntag21x ntag21x;
        public Ultralight ultralight;
        public FeliCa feliCa;
        public Topaz topaz;

        /// <summary>
        /// Set from the first reply byte whenever a search succeeds with a long enough reply,
        /// including for types that get no card object. A failed search does not reset it.
        /// </summary>
        public int mCardType;

        /*
        设备通讯字节协议管理
        */
        private ComByteManager comByteManager;
        /// <summary>
        /// Creates the protocol manager with comByteManagerCallback as its receive delegate. It has
        /// to run before any USB data arrives, because DataReceived dereferences comByteManager
        /// without a null check.
        /// </summary>
        private void InitializeInstanceFields()
        {
            // Every reply that ComByteManager reports comes back through this delegate, so
            // comByteManagerCallback is the single dispatch point for all commands.
            comByteManager = new ComByteManager(new ComByteManager.DelegateOnRcvBytes(this.comByteManagerCallback));
        }

        /**
        * USBHID设备管理对象
        */
        public DKUsbHidManager usbHidManager = null;

        /// <summary>
        /// This flag starts false on each new instance, so the constructor's check always passes
        /// and InitializeInstanceFields runs exactly once per instance.
        /// </summary>
        private bool InstanceFieldsInitialized = false;

        /*
            *定义回调监听对象
            *设置回调对象
        */
        public onReceiveBatteryVoltageDeviceListener mOnReceiveBatteryVoltageDeviceListener = null;
        /// <summary>
        /// Each listener field is written by the request method that takes that listener type and
        /// read by the comByteManagerCallback branch for that reply. A null field makes the branch
        /// skip the call, and the fields are public, so they can also be assigned directly.
        /// </summary>
        public onReceiveVersionsDeviceListener mOnReceiveVersionsDeviceListener = null;
        public onReceiveConnectionStatusListener mOnReceiveConnectionStatusListener = null;
        public onReceiveRfnSearchCardListener mOnReceiveRfnSearchCardListener = null;
        public onReceiveRfmSentApduCmdListener mOnReceiveRfmSentApduCmdListener = null;
        public onReceiveRfmSentBpduCmdListener mOnReceiveRfmSentBpduCmdListener = null;
        public onReceiveRfmCloseListener mOnReceiveRfmCloseListener = null;
        public onReceiveRfmSuicaBalanceListener mOnReceiveRfmSuicaBalanceListener = null;
        public onReceiveRfmFelicaReadListener mOnReceiveRfmFelicaReadListener = null;
        public onReceiveRfmFelicaCmdListener mOnReceiveRfmFelicaCmdListener = null;
        public onReceiveRfmUltralightCmdListener mOnReceiveRfmUltralightCmdListener = null;
        public onReceiveRfmMifareAuthListener mOnReceiveRfmMifareAuthListener = null;
        public onReceiveRfmMifareDataExchangeListener mOnReceiveRfmMifareDataExchangeListener = null;
        public onReceivePalTestChannelListener mOnReceivePalTestChannelListener = null;
        public onReceiveOpenBeepCmdListener mOnReceiveOpenBeepCmdListener = null;

        public onReceiveRfIso15693ReadSingleBlockListener mOnReceiveRfIso15693ReadSingleBlockListener = null;
        public onRecevieRfIso15693ReadMultipleBlockListener mOnRecevieRfIso15693ReadMultipleBlockListener = null;
        public onReceiveRfIso15693WriteSingleBlockListener mOnReceiveRfIso15693WriteSingleBlockListener = null;
        public onReceiveRfIso15693WriteMultipleBlockListener mOnReceiveRfIso15693WriteMultipleBlockListener = null;
        public onReceiveRfIso15693LockBlockListener mOnReceiveRfIso15693LockBlockListener = null;
        public onReceiveRfIso15693CmdListener mOnReceiveRfIso15693CmdListener = null;


        public onReceiveAntiLostSwitchListener mOnReceiveAntiLostSwitchListener = null;
        public onReceiveButtonEnterListener mOnReceiveButtonEnterListener = null;
        public onReceiveAndroidFastParamsListener mOnReceiveAndroidFastParamsListener = null;
        public onReceivePSamResetListener mOnReceivePSamResetListener = null;
        public onReceivePSamPowerDownListener mOnReceivePSamPowerDownListener = null;
        public onReceivePSamApduListener mOnReceivePSamApduListener = null;
        public onReceiveAutoSearchCardListener mOnReceiveAutoSearchCardListener = null;
        public onReceiveChangeBleNameListener mOnReceiveChangeBleNameListener = null;
        public onReceiveUlLongReadListener mOnReceiveUlLongReadListener = null;
        public onReceiveUlLongWriteListener mOnReceiveUlLongWriteListener = null;
        public onReceiveGetSamVInitDataListener mOnReceiveGetSamVInitDataListener = null;
        public onReceiveGetSamVApduListener mOnReceiveGetSamVApduListener = null;
        public onReceiveGetOTAListener mOnReceiveGetOTAListener = null;
        public onReceivePcapListener mOnReceivePcapListener = null;

        /// <summary>
        /// 读卡器的连接状态（读卡器没有连接的情况下是不能进行阅读器的操作的）
        /// </summary>
        public bool connectStatus = false;

        /// <summary>
        /// Set only through the CallBack property. It receives connection changes, search results,
        /// identity-card start, progress, data and errors, and a subset of command replies. Where a
        /// branch notifies both this callback and a listener, it always calls this callback first.
        /// </summary>
        private DeviceManagerCallback mDeviceManagerCallback = null;

        /// <summary>
        /// dkcloudid SamVCard 多线程加载的线程锁。
        /// </summary>
        private Semaphore semaphore = new Semaphore(1, 1);
        /// <summary>
        /// Mirrors isSuc of the latest auto-search reply, whatever the request asked for.
        /// </summary>
        public bool autoSearchCardFlag = false;

        /// <summary>
        /// The order matters. The protocol manager is built first, then the USB manager gets its
        /// data and connection delegates, and only then is Initial called. That way, whatever the
        /// USB side pushes finds comByteManager and both handlers already in place.
        /// </summary>
        public DeviceManager()
        {
            if (!InstanceFieldsInitialized)
            {
                InitializeInstanceFields();
                InstanceFieldsInitialized = true;
            }

            usbHidManager = new DKUsbHidManager();
            // Raw USB bytes go straight to the protocol manager through DataReceived; no buffering
            // happens in this class.
            usbHidManager.pushReceiveData = DataReceived;
            // Connection changes update connectStatus and notify both the callback and the
            // connection listener.
            usbHidManager.isConnectedFunc = ConnectedStatus;
            usbHidManager.Initial();
        }

        /// <summary>
        /// 设备第一次使用或者重装软件时，此过程对阅读器的回调都不会触发
        /// 这个问题是因为 DeviceManager 启动时候，设置回调对象
        /// 设备回调对象为 null
        /// </summary>
        /// <param name="data"> 返回二维字节包的第一维数据 </param>
        public void DataReceived(byte[] data)
        {
            //直接加数据，每次判断
            comByteManager.rcvData(data);
        }

        /// <summary>
        /// 设备断开连接的通知
        /// </summary>
        private void ConnectedStatus(bool isConnected)
        {
            // The state is stored before any notification, so getConnection already returns the
            // new value inside the callbacks.
            this.connectStatus = isConnected;
            if (mDeviceManagerCallback != null)
            {
                mDeviceManagerCallback.onReceiveConnectionStatus(isConnected);
            }
            if (mOnReceiveConnectionStatusListener != null)
            {
                mOnReceiveConnectionStatusListener.onReceiveConnectionStatus(isConnected);
            }
        }

        /// <summary>
        /// 获取最近的一张卡，跳出卡片会返回Null
        /// 高频 break 到 DESFire
        /// 低频只能到 Topaz
        /// 卡片对象可以消失，但是一定会降级找到大类别
        /// 例如 Topaz 向上层传输就是 Topaz 对象；
        /// 或者 第一层就失去信息，向上层变成了 低频卡对象。
        /// </summary>
        public System.Object getCard()
        {
            // Returns the object for mCardType. Every card field is cleared when a search reply
            // arrives, so after a failed search mCardType keeps its old value but this method
            // returns null. Example: after an Ultralight detection, mCardType is 6 and ntag21x is
            // returned, not the ultralight object built alongside it.
            switch (this.mCardType)
            {
                case DeviceManager.CARD_TYPE_ISO4443_A:
                    return cpuCard;

                case DeviceManager.CARD_TYPE_ISO4443_B:
                    return iso14443bCard;

                case DeviceManager.CARD_TYPE_FELICA:
                    return feliCa;

                case DeviceManager.CARD_TYPE_MIFARE:
                    return mifare;

                case DeviceManager.CARD_TYPE_ISO15693:
                    return iso15693Card;

                case DeviceManager.CARD_TYPE_ULTRALIGHT:
                    return this.ntag21x;

                case DeviceManager.CARD_TYPE_DESFire:
                    return desFire;

                case DeviceManager.CARD_TYPE_T1T:
                    return topaz;
            }

            // Reached for CARD_TYPE_NO_DEFINE, CARD_TYPE_125K and any unknown type, because no
            // card object is created for them.
            return(null);
        }

        /// <summary>
        /// dkcloudid(PRC) 身份证读写过程，可能数秒中需要大量交互
        /// </summary>
        private IDCardData startDkcloudid(SamVIdCard card)
        {
            // Locking on the instance serialises identity reads. A thread started by a later
            // ISO14443-B detection waits here until the current read, including its final
            // DKCloudID.Close, has finished.
            lock (this)
            {
                // A null card is reported as not found through onReceiveSamVIdException and
                // returns null, which the calling thread treats as nothing left to deliver.
                if (card == null)
                {
                    alvitia.DKLog.Log.e(TAG, "");
                    if (mDeviceManagerCallback != null)
                    {
                        mDeviceManagerCallback.onReceiveSamVIdException("未找到身份证");
                    }
                    return (null);
                }
                else
                {
                    try
                    {
                        // A fresh SamVIdCard built on this DeviceManager is wrapped in IDCard to
                        // drive the exchange, while the card passed in is handed to getIDCardData
                        // as its target.
                        SamVIdCard samVIdCard = new SamVIdCard(this);

                        IDCard idCard = new IDCard(samVIdCard);
                        // Progress values raised by IDCard during the read are forwarded to
                        // onReceiveSamVIdSchedule through the inner listener class at the end of
                        // this file.
                        IDCardData idCardData = idCard.getIDCardData(card, 5, new onReceiveScheduleListenerAnonymousInnerClass(this));


                        return idCardData;
                    }
                    catch (DKCloudIDException e)
                    {
                        if (mDeviceManagerCallback != null)
                        {
                            mDeviceManagerCallback.onReceiveSamVIdException(e.Message);
                        }
                    }
                    catch (CardNoResponseException e)
                    {
                        if (mDeviceManagerCallback != null)
                        {
                            mDeviceManagerCallback.onReceiveSamVIdException(e.Message);
                        }
                    }
                    finally
                    {
                        // Runs on success, after either caught exception and when any other
                        // exception escapes getIDCardData, so DKCloudID is closed before the lock
                        // is released in every case.
                        DKCloudID.DKCloudID.Close();
                    }

                    // Reached only after one of the two caught exception types, whose message has
                    // already gone to onReceiveSamVIdException. Other exception types propagate to
                    // the worker thread's own handler.
                    return (null);
                }
            }
        }

        /// <summary>
        /// Returns one count to the identity-read semaphore. When the count is already at its
        /// maximum of one, the SemaphoreFullException is swallowed, so extra calls have no effect.
        /// </summary>
        public void release()
        {
            try
            {
                semaphore.Release();
            }
            catch (SemaphoreFullException)
            {
            }
        }

        /// <summary>
        /// 设置回调对象
        /// </summary>
        public DeviceManagerCallback CallBack
        {
            // Write-only property: the callback cannot be read back, and assigning null stops
            // every callback-side notification, leaving only the per-command listeners.
            set
            {
                this.mDeviceManagerCallback = value;
            }
        }

        /// <summary>
        /// 获取蓝牙设备的连接状态
        /// </summary>
        /// <returns></returns>
        public void requestConnectionStatus()
        {
        }

        /// <summary>
        /// This overload only stores the listener and sends nothing. The listener hears about the
        /// next change the USB manager reports, not the current state; getConnection returns the
        /// current state.
        /// </summary>
        public void requestConnectionStatus(onReceiveConnectionStatusListener l)
        {
            this.mOnReceiveConnectionStatusListener = l;
        }

        /// <summary>
        /// 获取当前的连接状态
        /// </summary>
        /// <returns></returns>
        public bool getConnection()
        {
            // Returns the value last passed to ConnectedStatus, which is false until the USB side
            // reports a connection.
            return (connectStatus);
        }

        /// <summary>
        /// 初始化卡片通讯加密密钥,如果设备已经初始化，可直接调用传输命令
        /// bytKeyType; 密钥类型 0:DES ，1:3DES
        /// bytKeyVer;  密钥版本
        /// 密钥值；
        /// 目前版本不支持该方法的调用，该函数留起来，将来有新的加密需求，可以启用该命令
        /// </summary>
        /// <returns></returns>
        public void requestInitCiphy(byte bytKeyType, byte bytKeyVer, byte[] bytKeyValue)
        {
        }



        /// <summary>
        /// 寻卡返回数据的长度是否满足对应卡片类型的解析要求
        /// </summary>
        private static bool isCardResponseComplete(byte[] rcvBytes)
        {
            // A null or empty payload cannot even hold the type byte, so it counts as incomplete
            // and the search is reported as failed instead of being parsed.
            if (rcvBytes == null || rcvBytes.Length < 1)
            {
                return false;
            }

            // Each minimum length is one type byte plus the fixed serial length that the search
            // branch copies. Example: a four-byte ISO14443-A reply has only three serial bytes,
            // fails the check against five, and is reported as a failed search instead of throwing
            // in Array.Copy.
            switch (rcvBytes[0])
            {
                case CARD_TYPE_ISO4443_A:
                case CARD_TYPE_MIFARE:
                case CARD_TYPE_T1T:
                    return rcvBytes.Length >= 5;
                case CARD_TYPE_ISO15693:
                    // One type byte plus the eight-byte UID copied for ISO15693.
                    return rcvBytes.Length >= 9;
                case CARD_TYPE_ULTRALIGHT:
                case CARD_TYPE_DESFire:
                    // One type byte plus the seven-byte serial copied for Ultralight and DESFire.
                    return rcvBytes.Length >= 8;
                case CARD_TYPE_125K:
                    // One type byte plus the five serial bytes copied for a 125K card.
                    return rcvBytes.Length >= 6;
                default:
                    // ISO14443-B, FeliCa, undefined and unknown types pass here. FeliCa checks its
                    // own length later, and the others copy nothing of fixed size.
                    return true;
            }
        }

        /// <summary>
        /// 通讯类字节管理对象返回的回调(目前只有这一个回调，可考虑和上面的一个进行整合)
        /// </summary>
        /// <param name="isSuc">  </param>
        /// <param name="rcvBytes">  </param>
        public void comByteManagerCallback(bool isSuc, byte[] rcvBytes)
        {
            // The branch is chosen from the low byte of the command code ComByteManager reports
            // for this reply, minus one. Example: a code of 0x72 gives 0x72 - 1 = 113, the
            // firmware version branch. A low byte of 0 gives -1, which matches no case, so that
            // reply is dropped silently.
            switch ((comByteManager.getCmd() & 0xFF) - 0x01)
            {
                //-------------------------------------------------------------------------------------/
                //读取固件版本
                //-------------------------------------------------------------------------------------/
                case 113:
                    if (mOnReceiveVersionsDeviceListener != null)
                    {
                        // A null reply or any length other than exactly one is reported as version
                        // 0.
                        if (rcvBytes != null && rcvBytes.Length == 1)
                        {
                            mOnReceiveVersionsDeviceListener.onReceiveVersionsDevice(rcvBytes[0]);
                        }
                        else
                        {
                            mOnReceiveVersionsDeviceListener.onReceiveVersionsDevice(0);
                        }
                    }
                    break;

                //-------------------------------------------------------------------------------------/
                //读取电池电压
                //-------------------------------------------------------------------------------------/
                case 112:
                    if (mOnReceiveBatteryVoltageDeviceListener != null)
                    {
                        if (rcvBytes != null && rcvBytes.Length == 2)
                        {
                            // A big-endian 16-bit value in hundredths. Example: bytes 0x01 and
                            // 0x7C give (1 << 8) | 124 = 380, which is reported as 3.80.
                            double v = (((rcvBytes[0] & 0xFF) << 8) | (rcvBytes[1] & 0xFF)) / 100.0;
                            mOnReceiveBatteryVoltageDeviceListener.onReceiveBatteryVoltageDevice(v);
                        }
                        else
                        {
                            mOnReceiveBatteryVoltageDeviceListener.onReceiveBatteryVoltageDevice(0);
                        }
                    }
                    break;

                //--------------------------------------------------------------------------------------/
                //Rfm Close
                //--------------------------------------------------------------------------------------/
                case 110:
                    if (mDeviceManagerCallback != null)
                    {
                        // The close reply is always reported as successful; neither isSuc nor the
                        // reply bytes are consulted.
                        mDeviceManagerCallback.onReceiveRfmClose(true);
                    }
                    if (mOnReceiveRfmCloseListener != null)
                    {
                        mOnReceiveRfmCloseListener.onReceiveRfmClose(true);
                    }
                    break;

                //-------------------------------------------------------------------------------------/
                //设备读取卡片SN
                //-------------------------------------------------------------------------------------/
                case 98:
                    // All card objects are dropped before parsing. A failed or malformed search
                    // therefore leaves getCard returning null, and a successful one leaves only
                    // the new type's object set.
                    cpuCard = null; mifare = null; iso15693Card = null; iso14443bCard = null; feliCa = null; ntag21x = null; ultralight = null; desFire = null; topaz = null;
                    // Success here comes from getCmdRunStatus rather than the isSuc argument, and
                    // the length check protects every fixed-size copy below.
                    if (comByteManager.getCmdRunStatus() && isCardResponseComplete(rcvBytes))
                    {
                        int cardType = rcvBytes[0];     //最近的卡片类型
                        // mCardType is updated even when no card object follows, as for 125K or an
                        // unknown value.
                        mCardType = cardType;
                        byte[] bytCardSn;
                        byte[] bytCarATS;

                        if (cardType == DeviceManager.CARD_TYPE_ISO4443_A)
                        {
                            // Layout is one type byte, four serial bytes, then the rest as ATS.
                            // Example: a nine-byte reply yields the serial from indices 1 to 4 and
                            // a four-byte ATS from indices 5 to 8, while a five-byte reply yields
                            // an empty ATS.
                            bytCardSn = new byte[4];
                            System.Array.Copy(rcvBytes, 1, bytCardSn, 0, 4);
                            bytCarATS = new byte[rcvBytes.Length - 5];
                            System.Array.Copy(rcvBytes, 5, bytCarATS, 0, rcvBytes.Length - 5);
                            cpuCard = new CpuCard(this, bytCardSn, bytCarATS);
                        }
                        else if (cardType == DeviceManager.CARD_TYPE_MIFARE)
                        {
                            // Mifare uses the ISO14443-A layout: four serial bytes after the type
                            // byte, and the remainder as ATS.
                            bytCardSn = new byte[4];
                            System.Array.Copy(rcvBytes, 1, bytCardSn, 0, 4);
                            bytCarATS = new byte[rcvBytes.Length - 5];
                            System.Array.Copy(rcvBytes, 5, bytCarATS, 0, rcvBytes.Length - 5);
                            mifare = new Mifare(this, bytCardSn, bytCarATS);

                        }
                        else if (cardType == DeviceManager.CARD_TYPE_T1T)
                        {
                            // Topaz uses the same four-byte serial layout as well.
                            bytCardSn = new byte[4];
                            System.Array.Copy(rcvBytes, 1, bytCardSn, 0, 4);
                            bytCarATS = new byte[rcvBytes.Length - 5];
                            System.Array.Copy(rcvBytes, 5, bytCarATS, 0, rcvBytes.Length - 5);
                            topaz = new Topaz(this, bytCardSn, bytCarATS);
                        }
                        else if (cardType == DeviceManager.CARD_TYPE_ISO15693)
                        {
                            // Only the eight UID bytes after the type byte are read, and any later
                            // bytes are ignored. The ATS array passed on is a new one-byte array
                            // that is not filled from the reply.
                            bytCardSn = new byte[8];
                            bytCarATS = new byte[1];
                            Array.Copy(rcvBytes, 1, bytCardSn, 0, 8);
                            iso15693Card = new Iso15693Card(this, bytCardSn, bytCarATS);
                        }
                        else if (cardType == DeviceManager.CARD_TYPE_ULTRALIGHT)
                        {
                            // The seven-byte serial sits at indices 1 to 7 and the remainder from
                            // index 8 becomes the ATS; the minimum eight-byte reply gives an empty
                            // ATS.
                            bytCardSn = new byte[7];
                            System.Array.Copy(rcvBytes, 1, bytCardSn, 0, 7);
                            bytCarATS = new byte[rcvBytes.Length - 8];
                            System.Array.Copy(rcvBytes, 8, bytCarATS, 0, rcvBytes.Length - 8);
                            ultralight = new Ultralight(this, bytCardSn, bytCarATS);
                            // Both objects are built from the same serial and ATS arrays, and
                            // getCard hands out ntag21x for this type.
                            ntag21x = new Ntag21x(this, bytCardSn, bytCarATS);

                        }
                        else if (cardType == DeviceManager.CARD_TYPE_DESFire)
                        {
                            // DESFire uses the same seven-byte serial layout as Ultralight.
                            bytCardSn = new byte[7];
                            System.Array.Copy(rcvBytes, 1, bytCardSn, 0, 7);
                            bytCarATS = new byte[rcvBytes.Length - 8];
                            System.Array.Copy(rcvBytes, 8, bytCarATS, 0, rcvBytes.Length - 8);
                            desFire = new DESFire(this, bytCardSn, bytCarATS);
                        }
                        else if (cardType == DeviceManager.CARD_TYPE_ISO4443_B)
                        {
                            bytCardSn = new byte[4];
                            // Everything after the type byte goes into the ATS array passed to
                            // Iso14443bCard.
                            bytCarATS = new byte[rcvBytes.Length - 1];
                            System.Array.Copy(rcvBytes, 1, bytCarATS, 0, rcvBytes.Length - 1);
                            iso14443bCard = new Iso14443bCard(this, bytCardSn, bytCarATS);

                            // 【仅提交1, 3,  scan id card 返回】当开启权限后， SamVIdCard 将返回一个结果回调 collection activity
                            SamVIdCard samVIdCard = new SamVIdCard(this);

                            // CPU 卡仅返回一次结果，本方法已经是回调，所以可能连续释放
                            try
                            { 
                                // Waits up to one second for the previous identity read to return
                                // the semaphore. On timeout, the old semaphore is disposed and
                                // replaced by one with no free count, and DKCloudID is closed. The
                                // read still starts, and the worker's Release at the end brings
                                // the new semaphore up to one.
                                if (!semaphore.WaitOne(1000))
                                {
                                    semaphore.Dispose();
                                    semaphore = new Semaphore(0, 1);
                                    alvitia.nfc.DKCloudID.DKCloudID.Close();
                                }
                            }
                            catch (Exception e)
                            {
                                // An exception from the wait or the replacement is logged and
                                // DKCloudID is closed, but the identity read below still starts.
                                alvitia.DKLog.Log.e(e.Message);
                                alvitia.DKLog.Log.e(e.StackTrace);

                                alvitia.nfc.DKCloudID.DKCloudID.Close();
                            }

                            // 身份证开始读
                            if (mDeviceManagerCallback != null)
                            {
                                // Signals the start of an identity read, with a null argument,
                                // before the worker thread exists.
                                mDeviceManagerCallback.onReceiveSamVIdStart(null);
                            }

                            // The read runs on a new thread, so this receive callback returns
                            // without waiting for the identity exchange.
                            new Thread(() =>
                            {
                                try
                                {
                                    // A null result means an error has already been reported or
                                    // the card was null, so nothing more is sent from here.
                                    IDCardData idCardData = startDkcloudid(samVIdCard);
                                    if (idCardData != null)
                                    {
                                        if (mDeviceManagerCallback != null)
                                        {
                                            // Data without a Name is reported as an exception
                                            // instead of being delivered as a result.
                                            if (idCardData.Name == null)
                                            {
                                                mDeviceManagerCallback.onReceiveSamVIdException("明文数据异常");
                                            }
                                            else
                                            {
                                                mDeviceManagerCallback.onReceiveIDCardData(idCardData);
                                            }
                                        }
                                    }

                                }
                                catch (Exception e)
                                {
                                    // Catches whatever startDkcloudid lets through, meaning
                                    // exceptions other than DKCloudIDException and
                                    // CardNoResponseException, and also exceptions thrown by the
                                    // callbacks above; their message goes to
                                    // onReceiveSamVIdException.
                                    alvitia.DKLog.Log.e(e.Message);
                                    alvitia.DKLog.Log.e(e.StackTrace);

                                    // 身份证失败时，向上层抛回异常。
                                    if (mDeviceManagerCallback != null)
                                    {
                                        mDeviceManagerCallback.onReceiveSamVIdException(e.Message);
                                    }
                                }
                                try
                                {
                                    // Reached on both the success and the failure path, because
                                    // the first try swallows every exception. If the semaphore is
                                    // already full, the exception is only logged.
                                    this.semaphore.Release();
                                }
                                catch (Exception e)
                                {
                                    alvitia.DKLog.Log.e(e.Message);
                                    alvitia.DKLog.Log.e(e.StackTrace);
                                }

                            }).Start();

                            // Returning here skips the shared onReceiveRfnSearchCard notifications
                            // below, so ISO14443-B detections are reported only through the
                            // identity-card callbacks.
                            return;
                        }
                        else if (cardType == DeviceManager.CARD_TYPE_FELICA)
                        {
                            // FeliCa replies shorter than nine bytes pass the completeness check.
                            // They get no card object, yet are still reported below as a
                            // successful search with null serial and ATS.
                            if (rcvBytes.Length >= 9)
                            {
                                bytCardSn = new byte[8];
                                bytCarATS = new byte[rcvBytes.Length - 9];
                                System.Array.Copy(rcvBytes, 1, bytCardSn, 0, 8);
                                System.Array.Copy(rcvBytes, 9, bytCarATS, 0, rcvBytes.Length - 9);
                                feliCa = new FeliCa(this, bytCardSn, bytCarATS);
                            }
                            else
                            {
                                bytCardSn = null;
                                bytCarATS = null;
                            }
                        }
                        else if (cardType == DeviceManager.CARD_TYPE_125K)
                        {
                            // A 125K reply carries a five-byte serial and no ATS. No card object
                            // is created, so getCard returns null for this type.
                            bytCardSn = new byte[5];
                            System.Array.Copy(rcvBytes, 1, bytCardSn, 0, 5);
                            bytCarATS = null;
                        }
                        else
                        {
                            // Unrecognised types, including CARD_TYPE_NO_DEFINE, are reported as a
                            // failed search with the raw type and null arrays, and mCardType keeps
                            // that raw value.
                            bytCardSn = null;
                            bytCarATS = null;

                            if (mDeviceManagerCallback != null)
                            {
                                mDeviceManagerCallback.onReceiveRfnSearchCard(false, cardType, bytCardSn, bytCarATS);
                            }
                            if (mOnReceiveRfnSearchCardListener != null)
                            {
                                mOnReceiveRfnSearchCardListener.onReceiveRfnSearchCard(false, cardType, bytCardSn, bytCarATS);
                            }
                            break;
                        }

                        // The shared success notification for every parsed type except ISO14443-B,
                        // which returned earlier.
                        if (mDeviceManagerCallback != null)
                        {
                            mDeviceManagerCallback.onReceiveRfnSearchCard(true, cardType, bytCardSn, bytCarATS);
                        }

                        if (mOnReceiveRfnSearchCardListener != null)
                        {
                            mOnReceiveRfnSearchCardListener.onReceiveRfnSearchCard(true, cardType, bytCardSn, bytCarATS);
                        }

                    }
                    else
                    {
                        // A failed command status or a reply too short for its type. It is
                        // reported with type 0 and null arrays, after all card fields have already
                        // been cleared.
                        if (mDeviceManagerCallback != null)
                        {
                            mDeviceManagerCallback.onReceiveRfnSearchCard(false, 0, null, null);
                        }
                        if (mOnReceiveRfnSearchCardListener != null)
                        {
                            mOnReceiveRfnSearchCardListener.onReceiveRfnSearchCard(false, 0, null, null);
                        }
                    }
                    break;

                //------------------------------------------------------------------------------------/
                //发送APDU命令
                //------------------------------------------------------------------------------------/
                case 111:
                    if (mDeviceManagerCallback != null)
                    {
                        // The callback receives only the reply bytes, while the listener also
                        // receives isSuc.
                        mDeviceManagerCallback.onReceiveRfmSentApduCmd(rcvBytes);
                    }
                    if (mOnReceiveRfmSentApduCmdListener != null)
                    {
                        mOnReceiveRfmSentApduCmdListener.onReceiveRfmSentApduCmd(isSuc, rcvBytes);
                    }
                    break;

                //-------------------------------------------------------------------------------------/
                //发送BPDU命令
                //-------------------------------------------------------------------------------------/
                case 127:

                    if (mDeviceManagerCallback != null)
                    {
                        // As with APDU, the callback receives only the BPDU reply bytes and the
                        // listener also receives isSuc.
                        mDeviceManagerCallback.onReceiveRfmSentBpduCmd(rcvBytes);
                    }

                    if (mOnReceiveRfmSentBpduCmdListener != null)
                    {
                        mOnReceiveRfmSentBpduCmdListener.onReceiveRfmSentBpduCmd(isSuc, rcvBytes);
                    }
                    break;

                //----------------------------------------------------------------------------------------/
                //Suica 余额
                //----------------------------------------------------------------------------------------/
                case 240:
                    // The Suica balance bytes are passed through unparsed to both receivers.
                    if (mDeviceManagerCallback != null)
                    {
                        mDeviceManagerCallback.onReceiveRfmSuicaBalance(isSuc, rcvBytes);
                    }
                    if (mOnReceiveRfmSuicaBalanceListener != null)
                    {
                        mOnReceiveRfmSuicaBalanceListener.onReceiveRfmSuicaBalance(isSuc, rcvBytes);
                    }

                    break;

                //--------------------------------------------------------------------------------------------/
                //声音长度设置
                //--------------------------------------------------------------------------------------------/
                case 114:
                    if (mOnReceiveOpenBeepCmdListener != null)
                    {
                        // Beep replies reach only their listener, with isSuc and no data.
                        mOnReceiveOpenBeepCmdListener.onReceiveOpenBeepCmd(isSuc);
                    }
                    break;


                //---------------------------------------------------------------------------------------------/
                //FeliCa读卡
                //---------------------------------------------------------------------------------------------/
                case 241:
                    if (mDeviceManagerCallback != null)
                    {
                        mDeviceManagerCallback.onReceiveRfmFelicaRead(isSuc, rcvBytes);
                    }
                    if (mOnReceiveRfmFelicaReadListener != null)
                    {
                        mOnReceiveRfmFelicaReadListener.onReceiveRfmFelicaRead(isSuc, rcvBytes);
                    }

                    break;

                //---------------------------------------------------------------------------------------------/
                //FeliCa 命令
                //---------------------------------------------------------------------------------------------/
                case 242:
                    // From here on, most branches notify only their per-command listener. The
                    // Ultralight command, button event and OTA-mode branches also reach
                    // DeviceManagerCallback.
                    if (mOnReceiveRfmFelicaCmdListener != null)
                    {
                        mOnReceiveRfmFelicaCmdListener.onReceiveRfmFelicaCmd(isSuc, rcvBytes);
                    }
                    break;

                //---------------------------------------------------------------------------------------------/
                //Ultralight
                //---------------------------------------------------------------------------------------------/
                case 208:
                    if (mDeviceManagerCallback != null)
                    {
                        mDeviceManagerCallback.onReceiveRfmUltralightCmd(rcvBytes);
                    }
                    if (mOnReceiveRfmUltralightCmdListener != null)
                    {
                        mOnReceiveRfmUltralightCmdListener.onReceiveRfmUltralightCmd(isSuc, rcvBytes);
                    }
                    break;

                case 209:
                    if (mOnReceiveUlLongReadListener != null)
                    {
                        // The reply to requestRfmUltralightLongRead, passed through unparsed with
                        // isSuc.
                        mOnReceiveUlLongReadListener.onReceiveUlLongRead(isSuc, rcvBytes);
                    }
                    break;
                case 210:
                    if (mOnReceiveUlLongWriteListener != null)
                    {
                        mOnReceiveUlLongWriteListener.onReceiveUlLongWrite(isSuc);
                    }
                    break;


                //---------------------------------------------------------------------------------------------/
                //Mifare认证
                //---------------------------------------------------------------------------------------------/
                case 64:
                    if (mOnReceiveRfmMifareAuthListener != null)
                    {
                        // Mifare authentication reports only isSuc; any reply bytes are dropped.
                        mOnReceiveRfmMifareAuthListener.onReceiveRfmMifareAuth(isSuc);
                    }
                    break;

                //---------------------------------------------------------------------------------------------/
                //Mifare交互
                //---------------------------------------------------------------------------------------------/
                case 65:
                    if (mOnReceiveRfmMifareDataExchangeListener != null)
                    {
                        mOnReceiveRfmMifareDataExchangeListener.onReceiveRfmMifareDataExchange(isSuc, rcvBytes);
                    }
                    break;

                //------------------ISO15693接口------------------------------//

                case 224:
                    //读取单个BLOCK
                    if (mOnReceiveRfIso15693ReadSingleBlockListener != null)
                    {
                        // The ISO15693 read branches and the raw command branch pass the bytes
                        // through, while the write and lock branches report only isSuc.
                        mOnReceiveRfIso15693ReadSingleBlockListener.onReceiveRfIso15693ReadSingleBlock(isSuc, rcvBytes);
                    }

                    break;
                case 225:
                    //读取多个BLOCK
                    if (mOnRecevieRfIso15693ReadMultipleBlockListener != null)
                    {
                        mOnRecevieRfIso15693ReadMultipleBlockListener.onRecevieRfIso15693ReadMultipleBlock(isSuc, rcvBytes);
                    }
                    break;
                case 226:
                    //写单个Block
                    if (mOnReceiveRfIso15693WriteSingleBlockListener != null)
                    {
                        mOnReceiveRfIso15693WriteSingleBlockListener.onReceiveRfIso15693WriteSingleBlock(isSuc);
                    }
                    break;

                case 227:

                    //写多个Block
                    if (mOnReceiveRfIso15693WriteMultipleBlockListener != null)
                    {
                        mOnReceiveRfIso15693WriteMultipleBlockListener.onReceiveRfIso15693WriteMultipleBlock(isSuc);
                    }
                    break;

                case 228:
                    //锁定Block
                    if (mOnReceiveRfIso15693LockBlockListener != null)
                    {
                        mOnReceiveRfIso15693LockBlockListener.onReceiveRfIso15693LockBlock(isSuc);
                    }
                    break;

                case 229:
                    //ISO15693 指令
                    if (mOnReceiveRfIso15693CmdListener != null)
                    {
                        mOnReceiveRfIso15693CmdListener.onReceiveRfIso15693Cmd(isSuc, rcvBytes);
                    }

                    break;
                //------------------防丢器------------------------------/
                case 118:
                    //防丢器 防丢类型开关
                    if (mOnReceiveAntiLostSwitchListener != null)
                    {
                        mOnReceiveAntiLostSwitchListener.onReceiveAntiLostSwitch(isSuc);
                    }
                    break;
                case 117:
                    //防丢器 按键事件
                    if (rcvBytes != null && rcvBytes.Length > 0)
                    {
                        // Button events come from the device without a request, so this branch
                        // fires whenever one arrives; a null or empty payload is ignored entirely.
                        if (mDeviceManagerCallback != null)
                        {
                            mDeviceManagerCallback.onReceiveButtonEnter(rcvBytes[0]);
                        }
                        if (mOnReceiveButtonEnterListener != null)
                        {
                            mOnReceiveButtonEnterListener.onReceiveButtonEnter(rcvBytes[0]);
                        }
                    }
                    break;

                case 0:
                    //测试通道
                    if (mOnReceivePalTestChannelListener != null)
                    {
                        // The test channel listener receives the bytes but no success flag.
                        mOnReceivePalTestChannelListener.onReceivePalTestChannel(rcvBytes);
                    }
                    break;

                case 120:
                    //打开/关闭 Android 优化参数
                    if (mOnReceiveAndroidFastParamsListener != null)
                    {
                        mOnReceiveAndroidFastParamsListener.onReceiveAndroidFastParams(isSuc);
                    }
                    break;

                //-----------------------PSAM---------------------------/
                case 144:
                    //PSAM 上电
                    if (mOnReceivePSamResetListener != null)
                    {
                        mOnReceivePSamResetListener.onReceivePSamReset(isSuc, rcvBytes);
                    }
                    break;
                case 145:
                    //PSAM 下电
                    if (mOnReceivePSamPowerDownListener != null)
                    {
                        mOnReceivePSamPowerDownListener.onReceivePSamPowerDown(isSuc);
                    }
                    break;

                case 146:
                    //PSAM 指令透传
                    if (mOnReceivePSamApduListener != null)
                    {
                        mOnReceivePSamApduListener.onReceivePSamApdu(isSuc, rcvBytes);
                    }
                    break;

                case 99:
                    //自动寻卡命令
                    this.autoSearchCardFlag = isSuc;
                    // autoSearchCardFlag is already written when this listener runs, so the
                    // listener can read the new value.
                    if (mOnReceiveAutoSearchCardListener != null)
                    {
                        mOnReceiveAutoSearchCardListener.onReceiveAutoSearchCard(isSuc);
                    }
                    break;

                case 121:
                    //修改蓝牙名称
                    if (mOnReceiveChangeBleNameListener != null)
                    {
                        mOnReceiveChangeBleNameListener.onReceiveChangeBleName(isSuc);
                    }
                    break;

                //-----------------DKCLOUDID 身份证接口------------------/

                case 50://用SAMV采集和过滤二代证卡片初始化数据命令
                    //初始化SAMV，并获取公钥信息
                    if (mOnReceiveGetSamVInitDataListener != null)
                    {
                        // Both SAMV branches forward the raw reply with isSuc and do no parsing in
                        // this class.
                        mOnReceiveGetSamVInitDataListener.onReceiveGetSamVInitData(isSuc, rcvBytes);
                    }

                    break;

                case 51://指令透传SAMV   -------返回数据解析：SUCCESS(1 byte) +  UID(8BYTE)+ rcv(N byte))
                    if (mOnReceiveGetSamVApduListener != null)
                    {
                        mOnReceiveGetSamVApduListener.onReceiveGetSamVApdu(isSuc, rcvBytes);
                    }
                    break;

                case 1: //OTA 升级

                    //进入 OTA 模式： 收到数据 C，代表进入OTA CMD
                    if (rcvBytes != null && rcvBytes.Length == 1 && rcvBytes[0] == 67)
                    {
                        // The OTA-mode callback fires before the listener, and the listener still
                        // receives every OTA reply, this one included.
                        if (mDeviceManagerCallback != null)
                        {
                            mDeviceManagerCallback.onReceiveOtaMode();
                        }
                    }
                    if (mOnReceiveGetOTAListener != null)
                    {
                        mOnReceiveGetOTAListener.onReceiveGetOTA(isSuc, rcvBytes);
                    }
                    break;

                case 56:
                    if (mOnReceivePcapListener != null)
                    {
                        // The reply to sendPacp; only isSuc is forwarded.
                        mOnReceivePcapListener.onReceivePcap(isSuc);
                    }
                    break;

            }

        }

        /// <summary>
        /// 请求读取电池电压
        /// </summary>
        public void requestBatteryVoltageDevice(onReceiveBatteryVoltageDeviceListener listener)
        {
            // A pattern shared by every request that takes a listener: the listener is stored
            // first and the frame sent second, so it is in place before the command goes out. A
            // second request of the same kind before the first reply replaces the listener, and
            // both replies then go to the newer one.
            this.mOnReceiveBatteryVoltageDeviceListener = listener;
            usbHidManager.sendDataLen(comByteManager.BtValueComByte);
        }

        /// <summary>
        /// 请求读取固件版本
        /// </summary>
        public void requestVersionsDevice(onReceiveVersionsDeviceListener listener)
        {
            this.mOnReceiveVersionsDeviceListener = listener;
            // The version and battery frames come from ComByteManager properties rather than
            // builder calls with arguments.
            usbHidManager.sendDataLen(comByteManager.VersionsComByte);
        }

        /// <summary>
        /// 执行Rfm Search Card
        /// </summary>
        public void requestRfmSearchCard(byte bytCardType)
        {
            // The overloads without a listener keep whichever search listener was registered last,
            // and DeviceManagerCallback still receives the result.
            usbHidManager.sendDataLen(comByteManager.AActivityComByte(bytCardType));
        }

        public void requestRfmSearchCard(byte bytCardType, onReceiveRfnSearchCardListener l)
        {
            mOnReceiveRfnSearchCardListener = l;
            usbHidManager.sendDataLen(comByteManager.AActivityComByte(bytCardType));
        }

        /// <summary>
        /// 通讯模块自动寻卡及自动进入要求的卡片
        /// en:1:开启 0:关闭
        /// delayMs 单位：100毫秒（0/1/2/3/4 不允许）
        /// bytCardType索要寻找的卡片类型
        /// </summary>
        public void requestRfmAutoSearchCard(Boolean en, byte delayMs, byte bytCardType)
        {
            // en, delayMs and bytCardType go to autoSearchCardCmdBytes as given; the reply updates
            // autoSearchCardFlag.
            usbHidManager.sendDataLen(comByteManager.autoSearchCardCmdBytes(en, delayMs, bytCardType));
        }

        public void requestRfmAutoSearchCard(Boolean en, byte delayMs, byte bytCardType, onReceiveAutoSearchCardListener l)
        {
            this.mOnReceiveAutoSearchCardListener = l;
            usbHidManager.sendDataLen(comByteManager.autoSearchCardCmdBytes(en, delayMs, bytCardType));
        }

        /// <summary>
        /// 执行APDU命令
        /// </summary>
        public void requestRfmSentApduCmd(byte[] bytApduData)
        {
            usbHidManager.sendDataLen(comByteManager.rfApduCmdByte(bytApduData));
        }

        public void requestRfmSentApduCmd(byte[] bytApduData, onReceiveRfmSentApduCmdListener l)
        {
            mOnReceiveRfmSentApduCmdListener = l;
            // The reply calls DeviceManagerCallback with the bytes, then this listener with isSuc
            // and the bytes.
            usbHidManager.sendDataLen(comByteManager.rfApduCmdByte(bytApduData));
        }

        /// <summary>
        /// 发送BPDU命令
        /// </summary>
        public void requestRfmSentBpduCmd(byte[] bytBpduData)
        {
            usbHidManager.sendDataLen(comByteManager.rfBpduCmdByte(bytBpduData));
        }

        public void requestRfmSentBpduCmd(byte[] bytBpduData, onReceiveRfmSentBpduCmdListener l)
        {
            mOnReceiveRfmSentBpduCmdListener = l;
            usbHidManager.sendDataLen(comByteManager.rfBpduCmdByte(bytBpduData));
        }

        /// <summary>
        /// rfm Close时停止找卡
        /// </summary>
        public void requestRfmClose()
        {
            usbHidManager.sendDataLen(comByteManager.rfPowerOffComByte());
        }

        public void requestRfmClose(onReceiveRfmCloseListener l)
        {
            mOnReceiveRfmCloseListener = l;
            usbHidManager.sendDataLen(comByteManager.rfPowerOffComByte());
        }

        /// <summary>
        /// 获取Suica余额 
        /// </summary>
        public void requestRfmSuicaBalance()
        {
            usbHidManager.sendDataLen(comByteManager.SuicaBalanceCmdByte);
        }

        public void requestRfmSuicaBalance(onReceiveRfmSuicaBalanceListener l)
        {
            mOnReceiveRfmSuicaBalanceListener = l;
            usbHidManager.sendDataLen(comByteManager.SuicaBalanceCmdByte);
        }

        /// <summary>
        /// 读取Felica服务块数据
        /// </summary>
        public void requestRfmFelicaRead(byte[] systemCode, byte[] blockAddr)
        {
            usbHidManager.sendDataLen(comByteManager.readFeliCaCmdByte(systemCode, blockAddr));
        }

        public void requestRfmFelicaRead(byte[] systemCode, byte[] blockAddr, onReceiveRfmFelicaReadListener l)
        {
            mOnReceiveRfmFelicaReadListener = l;
            usbHidManager.sendDataLen(comByteManager.readFeliCaCmdByte(systemCode, blockAddr));
        }

        /// <summary>
        /// 发送命令服务块数据
        /// </summary>
        public void requestRfmFelicaCmd(int wOption, int wN, byte[] cmdBytes)
        {
            usbHidManager.sendDataLen(comByteManager.felicaCmdByte(wOption, wN, cmdBytes));
        }

        public void requestRfmFelicaCmd(int wOption, int wN, byte[] cmdBytes, onReceiveRfmFelicaCmdListener l)
        {
            mOnReceiveRfmFelicaCmdListener = l;
            usbHidManager.sendDataLen(comByteManager.felicaCmdByte(wOption, wN, cmdBytes));
        }

        /// <summary>
        /// 执行Ultralight指令 
        /// </summary>
        public void requestRfmUltralightCmd(byte[] bytUlCmdData)
        {
            usbHidManager.sendDataLen(comByteManager.ultralightCmdByte(bytUlCmdData));
        }

        public void requestRfmUltralightCmd(byte[] bytUlCmdData, onReceiveRfmUltralightCmdListener l)
        {
            mOnReceiveRfmUltralightCmdListener = l;
            usbHidManager.sendDataLen(comByteManager.ultralightCmdByte(bytUlCmdData));
        }

        public void requestRfmUltralightLongRead(byte startAddress, int number)
        {
            // A count outside 0 to 63 sends nothing, so no reply and no listener call follow.
            // Example: number 64 returns immediately.
            if (number < 0 || number > 63)
            {
                return;
            }

            usbHidManager.sendDataLen(comByteManager.ultralightLongReadCmdBytes(startAddress, number));
        }

        public void requestRfmUltralightLongRead(byte startAddress, int number, onReceiveUlLongReadListener l)
        {
            // The listener is stored before the range check, so even a rejected count replaces the
            // previously registered long-read listener.
            mOnReceiveUlLongReadListener = l;
            if (number < 0 || number > 63)
            {
                return;
            }

            usbHidManager.sendDataLen(comByteManager.ultralightLongReadCmdBytes(startAddress, number));
        }

        public void requestRfmUltralightLongWrite(byte startAddress, byte[] data)
        {
            usbHidManager.sendDataLen(comByteManager.ultralightLongWriteCmdBytes(startAddress, data));
        }

        public void requestRfmUltralightLongWrite(byte startAddress, byte[] data, onReceiveUlLongWriteListener l)
        {
            mOnReceiveUlLongWriteListener = l;
            // The write reply reports only isSuc to this listener.
            usbHidManager.sendDataLen(comByteManager.ultralightLongWriteCmdBytes(startAddress, data));
        }

        /// <summary>
        /// Mifare卡认证
        /// </summary>
        public void requestRfmMifareAuth(byte bBlockNo, byte bKeyType, byte[] pKey, byte[] pUid)
        {
            usbHidManager.sendDataLen(comByteManager.rfMifareAuthCmdByte(bBlockNo, bKeyType, pKey, pUid));
        }

        public void requestRfmMifareAuth(byte bBlockNo, byte bKeyType, byte[] pKey, byte[] pUid, onReceiveRfmMifareAuthListener l)
        {
            mOnReceiveRfmMifareAuthListener = l;
            // pKey and pUid are handed to the frame builder as given, and the reply reports only
            // success.
            usbHidManager.sendDataLen(comByteManager.rfMifareAuthCmdByte(bBlockNo, bKeyType, pKey, pUid));
        }

        /// <summary>
        /// Mifare卡交互
        /// </summary>
        public void requestRfmMifareDataExchange(byte[] dataByte)
        {
            usbHidManager.sendDataLen(comByteManager.rfMifareDataExchangeCmdByte(dataByte));
        }

        public void requestRfmMifareDataExchange(byte[] dataByte, onReceiveRfmMifareDataExchangeListener l)
        {
            mOnReceiveRfmMifareDataExchangeListener = l;
            // The exchange reply forwards isSuc and the returned bytes to this listener.
            usbHidManager.sendDataLen(comByteManager.rfMifareDataExchangeCmdByte(dataByte));
        }

        //--------------------------ISO15693接口---------------------//

        public void requestRfmIso15693ReadSingleBlock(byte[] uid, byte addr)
        {
            usbHidManager.sendDataLen(comByteManager.iso15693ReadSingleBlockCmdBytes(uid, addr));
        }

        public void requestRfmIso15693ReadSingleBlock(byte[] uid, byte addr, onReceiveRfIso15693ReadSingleBlockListener l)
        {
            mOnReceiveRfIso15693ReadSingleBlockListener = l;
            // Each ISO15693 operation has its own listener field, so requests of different kinds
            // do not overwrite each other's listeners.
            usbHidManager.sendDataLen(comByteManager.iso15693ReadSingleBlockCmdBytes(uid, addr));
        }

        public void requestRfmIso15693ReadMultipleBlock(byte[] uid, byte addr, byte number)
        {
            usbHidManager.sendDataLen(comByteManager.iso15693ReadMultipleBlockCmdBytes(uid, addr, number));
        }

        public void requestRfmIso15693ReadMultipleBlock(byte[] uid, byte addr, byte number, onRecevieRfIso15693ReadMultipleBlockListener l)
        {
            mOnRecevieRfIso15693ReadMultipleBlockListener = l;
            usbHidManager.sendDataLen(comByteManager.iso15693ReadMultipleBlockCmdBytes(uid, addr, number));
        }

        public void requestRfmIso15693WriteSingleBlock(byte[] uid, byte addr, byte[] writeData)
        {
            usbHidManager.sendDataLen(comByteManager.iso15693WriteSingleBlockCmdBytes(uid, addr, writeData));
        }

        public void requestRfmIso15693WriteSingleBlock(byte[] uid, byte addr, byte[] writeData, onReceiveRfIso15693WriteSingleBlockListener l)
        {
            mOnReceiveRfIso15693WriteSingleBlockListener = l;
            usbHidManager.sendDataLen(comByteManager.iso15693WriteSingleBlockCmdBytes(uid, addr, writeData));
        }

        public void requestRfmIso15693WriteMultipleBlock(byte[] uid, byte addr, byte number, byte[] writeData)
        {
            usbHidManager.sendDataLen(comByteManager.iso15693WriteMultipleBlockCmdBytes(uid, addr, number, writeData));
        }

        public void requestRfmIso15693WriteMultipleBlock(byte[] uid, byte addr, byte number, byte[] writeData, onReceiveRfIso15693WriteMultipleBlockListener l)
        {
            mOnReceiveRfIso15693WriteMultipleBlockListener = l;
            usbHidManager.sendDataLen(comByteManager.iso15693WriteMultipleBlockCmdBytes(uid, addr, number, writeData));
        }

        public void requestRfmIso15693LockBlock(byte[] uid, byte addr)
        {
            usbHidManager.sendDataLen(comByteManager.iso15693LockBlockCmdBytes(uid, addr));
        }

        public void requestRfmIso15693LockBlock(byte[] uid, byte addr, onReceiveRfIso15693LockBlockListener l)
        {
            mOnReceiveRfIso15693LockBlockListener = l;
            usbHidManager.sendDataLen(comByteManager.iso15693LockBlockCmdBytes(uid, addr));
        }

        public void requestRfmIso15693CmdBytes(byte[] cmdBytes)
        {
            usbHidManager.sendDataLen(comByteManager.iso15693CmdBytes(cmdBytes));
        }

        public void requestRfmIso15693CmdBytes(byte[] cmdBytes, onReceiveRfIso15693CmdListener l)
        {
            mOnReceiveRfIso15693CmdListener = l;
            usbHidManager.sendDataLen(comByteManager.iso15693CmdBytes(cmdBytes));
        }

        //--------------------防丢器特性接口-----------------------//
        public void requestButtonEnter(onReceiveButtonEnterListener l)
        {
            // Only registers the listener. Button events are sent by the device on its own and
            // arrive through the button branch.
            this.mOnReceiveButtonEnterListener = l;
        }
        /// <summary>
        /// 测试通道
        /// </summary>
        public void requestPalTestChannel(byte[] dataBytes, onReceivePalTestChannelListener l)
        {
            mOnReceivePalTestChannelListener = l;
            // The reply returns the test channel bytes to this listener with no success flag.
            usbHidManager.sendDataLen(comByteManager.getTestChannelBytes(dataBytes));
        }

        /// <summary>
        /// 读卡器声音设置
        /// </summary>
        public void requestOpenBeep(int openTimeMs, onReceiveOpenBeepCmdListener l)
        {
            mOnReceiveOpenBeepCmdListener = l;
            usbHidManager.sendDataLen(comByteManager.openBeepCmdBytes(openTimeMs));
        }

        public void requestOpenBeep(int onDelayMs, int offDelayMs, int n, onReceiveOpenBeepCmdListener l)
        {
            mOnReceiveOpenBeepCmdListener = l;
            // The second beep overload passes on and off delays and n to the builder instead of a
            // single time; both replies land in the same beep branch and listener field.
            usbHidManager.sendDataLen(comByteManager.openBeepCmdBytes(onDelayMs, offDelayMs, n));
        }
        /// <summary>
        /// PSAM上电
        /// </summary>
        public void requestPSamReset(onReceivePSamResetListener l)
        {
            mOnReceivePSamResetListener = l;
            // PSAM reset, power-down and APDU each have a separate listener field and reply
            // branch; the reset and APDU replies carry bytes, while power-down carries only isSuc.
            usbHidManager.sendDataLen(comByteManager.resetPSamCmdBytes());
        }

        /// <summary>
        /// PSAM 下电
        /// </summary>
        public void requestPSamPowerDown(onReceivePSamPowerDownListener l)
        {
            mOnReceivePSamPowerDownListener = l;
            usbHidManager.sendDataLen(comByteManager.PSamPowerDownCmdBytes());
        }

        /// <summary>
        /// PSAM APDU
        /// </summary>
        public void requestPSamApdu(byte[] data, onReceivePSamApduListener l)
        {
            mOnReceivePSamApduListener = l;
            usbHidManager.sendDataLen(comByteManager.PSamApduCmdBytes(data));
        }



        /// <summary>
        /// 用SAMV采集和过滤二代证卡片初始化数据命令
        /// </summary>
        public void requestSamVInitData(onReceiveGetSamVInitDataListener l)
        {
            mOnReceiveGetSamVInitDataListener = l;
            // The SAMV initialisation frame is a fixed property; its reply bytes reach the
            // listener unparsed.
            usbHidManager.sendDataLen(comByteManager.SamVInitCmdBytes);
        }

        /// <summary>
        /// SAMV指令透传
        /// </summary>
        public void requestSamVDataExchange(byte[] dataBytes, onReceiveGetSamVApduListener l)
        {
            mOnReceiveGetSamVApduListener = l;
            usbHidManager.sendDataLen(comByteManager.getSamVApduCmdBytes(dataBytes));
        }

        public void requestOTA(byte[] dataBytes, onReceiveGetOTAListener l)
        {
            mOnReceiveGetOTAListener = l;
            // A null payload stores the listener but sends nothing, so no OTA reply follows.
            if (dataBytes != null)
            {
                usbHidManager.sendDataLen(comByteManager.getOTACmdBytes(dataBytes));
            }
        }

        public void sendPacp(byte[] dataBytes, onReceivePcapListener l)
        {
            mOnReceivePcapListener = l;
            // The reply is handled in the branch for case 56, which reports only isSuc to this
            // listener.
            usbHidManager.sendDataLen(comByteManager.getPacpCmdBytes(dataBytes));
        }

        /// <summary>
        /// 发送透传模式请求
        /// </summary>
        public void requestApduTransferMode(byte TransferMode, byte[] Keydata)
        {
        }

        /// <summary>
        /// 通讯类开启 APDU 透传模式，将接下来所有的byte数据发送给相应的卡片。
        /// </summary>
        public void sendApduCmd(byte[] ApduCommand)
        {
        }

        /// <summary>
        /// An adapter that lets IDCard report read progress; it keeps the owning DeviceManager and
        /// forwards each rate to that instance's callback.
        /// </summary>
        private class onReceiveScheduleListenerAnonymousInnerClass : IDCard.onReceiveScheduleListener
        {
            private readonly DeviceManager outerInstance;

            public onReceiveScheduleListenerAnonymousInnerClass(DeviceManager outerInstance)
            {
                this.outerInstance = outerInstance;
            }

            public void onReceiveSchedule(int rate)
            {
                // The callback is looked up on every call, so changing CallBack during a read
                // redirects later progress values, and with no callback set they are dropped.
                if (outerInstance.mDeviceManagerCallback != null)
                {
                    outerInstance.mDeviceManagerCallback.onReceiveSamVIdSchedule(rate);
                }
            }
        }
    }
}
