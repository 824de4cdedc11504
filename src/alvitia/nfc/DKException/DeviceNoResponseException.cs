/*
 * Exception subclass with only a message constructor, so it keeps no inner exception or status.
 */
using System;

namespace alvitia.nfc.DKException
{
    /// <summary>
    /// 读卡器无响应或读卡器运行指令失败
    /// </summary>
    public class DeviceNoResponseException : Exception
    {
        public DeviceNoResponseException(string message) : base(message)
        {
        }
    }
}
