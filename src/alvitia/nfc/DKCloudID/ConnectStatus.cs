namespace alvitia.nfc.DKCloudID
{
    //连接状态
    public enum ConnectStatus
    {
        Connecting,//正在连接
        Open,//连接正常
        Closing,//正在断开
        Closed,//连接关闭
        Canceled//连接过程中被取消
    }
}
