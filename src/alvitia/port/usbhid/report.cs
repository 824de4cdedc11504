/*
 * Event arguments for a USB HID report: a report ID plus the buffer reference exactly as passed to
 * the constructor.
 */
using System;
using System.Runtime.ExceptionServices;
using alvitia.DKLog;
using alvitia.Tool;

namespace alvitia.port.usbhid
{
    public class report : EventArgs
    {
        public readonly byte reportID;
        public readonly byte[] reportBuff;
        //构造函数
        public report(byte id, byte[] arrayBuff)
        {
            reportID = id;
            reportBuff = arrayBuff;
        }
    }
}
