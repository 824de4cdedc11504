/*
 * Declares the device events a caller can react to, as virtual methods whose default bodies do
 * nothing. A subclass overrides only the events it needs, and any event it does not override is
 * ignored. By their names and existing comments, the events cover connection, key setup, card
 * search, RF command results, button input, ID reading progress and OTA mode.
 */
using alvitia.nfc.DKCloudID;

namespace alvitia.nfc.DeviceManager
{
    /// <summary>
    /// The class is abstract but has no abstract members, so it cannot be created directly, yet a
    /// subclass does not have to override anything.
    /// </summary>
    public abstract class DeviceManagerCallback
    {
        //蓝牙连接上成功回调函数接口.  blnIsConnectSuc:true成功,false失败
        public virtual void onReceiveConnectBtDevice(bool blnIsConnectSuc)
        {
        }

        //蓝牙连接断开成功回调函数接口.  blnIsDisConnectDevice:true断开成功,false断开失败
        public virtual void onReceiveDisConnectDevice(bool blnIsDisConnectDevice)
        {
        }

        //重连接设备成功回调函数接口. blnIsConnection:true成功连接，false连接失败
        public virtual void onReceiveConnectionStatus(bool blnIsConnection)
        {
        }

        //初始化密钥结果回调函数接口
        public virtual void onReceiveInitCiphy(bool blnIsInitSuc)
        {
        }

        //设备认证结果回调函数接口
        public virtual void onReceiveDeviceAuth(byte[] authData)
        {
        }

        //rfn806 搜寻卡回调函数
        public virtual void onReceiveRfnSearchCard(bool blnIsSus, int cardType, byte[] bytCardSn, byte[] bytCarATS)
        {
        }

        //RFM(非接触卡操作接口TypeA,TypeB)发送apdu指命回调函数接口
        public virtual void onReceiveRfmSentApduCmd(byte[] bytApduRtnData)
        {
        }

        //RFM(非接触卡操作接口TypeA,TypeB)发送BPDU指命回调函数接口
        public virtual void onReceiveRfmSentBpduCmd(byte[] bytBpduRtnData)
        {
        }

        //关闭RF回调函数接口
        public virtual void onReceiveRfmClose(bool blnIsCloseSuc)
        {
        }

        //suica读余额回调函数接口
        public virtual void onReceiveRfmSuicaBalance(bool blnIsSuc, byte[] bytBalance)
        {
        }

        /// <summary>
        /// Does nothing by default; receives a read success flag and the block bytes.
        /// </summary>
        public virtual void onReceiveRfmFelicaRead(bool blnIsReadSuc, byte[] bytBlockData)
        {
        }

        /// <summary>
        /// Does nothing by default; unlike the FeliCa read callback, it receives only the returned
        /// bytes with no success flag.
        /// </summary>
        public virtual void onReceiveRfmUltralightCmd(byte[] bytUlRtnData)
        {
        }

        //使用RF806读卡器buttom监听事件回调函数接口
        public virtual void onReceiveButtonEnter(byte keyValue)
        {
        }

        /**
         * 读取身份证开始
         */
        public virtual void onReceiveSamVIdStart(byte[] initData)
        {
        }

        /**
         * 身份证读取进度
         */
        public virtual void onReceiveSamVIdSchedule(int rate)
        {
        }

        /**
         * 当前识读环境有异常
         */
        public virtual void onReceiveSamVIdException(string msg)
        {
        }

        /**
         * 未完成一次身份证识读
         */
        public virtual void onReceiveSamVIdNotFinish(string msg)
        {
        }

        /**
         * @描述			:	读卡回调
         * @方法名称	:	onReceiveIDCardData(IDCardData idCardData)
         * @输入参数	:	IDCardData	识读结果数据对象
         * @返回值		:	无
         */
        public virtual void onReceiveIDCardData(IDCardData idCardData)
        {
        }

        /**
         * @描述			:	OTA升级回调
         * @方法名称	:	onReceiveOtaMode()
         * @输入参数	:	无
         * @返回值		:	无
         */
        public virtual void onReceiveOtaMode()
        {
        }
    }
}
