/*
 * Message-only exception that DKCloudID and IDCard throw for service, connection and protocol
 * failures.
 */
using System;

namespace alvitia.nfc.DKException
{
    /// <summary>
    /// 身份证云解析失败
    /// </summary>
    public class DKCloudIDException : Exception
    {
        public DKCloudIDException(string message) : base(message)
        {
        }
    }
}
