/*
 * Exception subclass with only a message constructor, so it keeps no inner exception or code.
 */
using System;

namespace alvitia.nfc.DKException
{
    /// <summary>
    /// 卡片无响应或卡片运行指令失败
    /// </summary>
    public class CardNoResponseException : Exception
    {
        public CardNoResponseException(string message) : base(message)
        {
        }
    }
}
