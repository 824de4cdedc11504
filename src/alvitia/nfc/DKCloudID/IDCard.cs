/*
 * Reads an ID card by relaying between the cloud service and the card. It sends the card's SAM-V
 * init data, then loops on service messages, passing each APDU to the card and sending the card's
 * answer back, until the service returns the ID text or an error. Progress goes to the optional
 * listener.
 */
using System.Text;
using alvitia.nfc.Card;
using alvitia.nfc.DKException;

namespace alvitia.nfc.DKCloudID
{
    /// <summary>
    /// 通过身份证云解析服务读取身份证：把 SAM-V 初始化数据发给服务，再在服务与 SAM-V 之间转发 APDU，直到服务返回文字信息
    /// </summary>
    public class IDCard
    {
        public interface onReceiveScheduleListener
        {
            void onReceiveSchedule(int rate);
        }

        private readonly SamVIdCard samVIdCard;

        public IDCard(SamVIdCard samVIdCard)
        {
            this.samVIdCard = samVIdCard;
        }

        /// <param name="timeoutSeconds">等待服务每条消息的最长时间</param>
        public IDCardData getIDCardData(SamVIdCard card, int timeoutSeconds, onReceiveScheduleListener listener)
        {
            byte[] initData = card.SamVInitData;
            DKCloudID.Open(timeoutSeconds);
            DKCloudID.Send(DKCloudID.MSG_INIT_DATA, initData);
            int exchanges = 0;
            while (true)
            {
                byte type;
                byte[] payload = DKCloudID.Receive(out type);
                switch (type)
                {
                    case DKCloudID.MSG_APDU:
                        // The card's answer goes back unchanged under the same type 0x02 that
                        // carried the APDU.
                        DKCloudID.Send(DKCloudID.MSG_APDU, card.transceive(payload));
                        exchanges++;
                        if (listener != null)
                        {
                            // Progress rises by 10 per exchange and stops at 90 until the text
                            // arrives; for example, 3 exchanges report 30 and 12 report 90, which
                            // leaves 100 for the final message.
                            listener.onReceiveSchedule(System.Math.Min(90, exchanges * 10));
                        }
                        break;
                    case DKCloudID.MSG_ID_TEXT:
                        if (listener != null)
                        {
                            listener.onReceiveSchedule(100);
                        }
                        // The payload is passed on unchecked; IDCardData decodes it only when it
                        // is at least 256 bytes long.
                        return new IDCardData(payload);
                    case DKCloudID.MSG_ERROR:
                        throw new DKCloudIDException(Encoding.UTF8.GetString(payload));
                    default:
                        // Type 0x01 is a client-to-service type, so it also ends the read here.
                        throw new DKCloudIDException("身份证云解析服务返回未知消息：" + type);
                }
            }
        }
    }
}
