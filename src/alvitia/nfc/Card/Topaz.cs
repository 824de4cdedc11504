/*
 * Declares a card type that adds no behaviour to Card; both constructors only pass their arguments
 * to Card's constructors.
 */
using alvitia.nfc.DeviceManager;

namespace alvitia.nfc.Card
{
    public class Topaz : Card
    {

        public Topaz(alvitia.nfc.DeviceManager.DeviceManager deviceManager) : base(deviceManager){
            
        }

        public Topaz(alvitia.nfc.DeviceManager.DeviceManager deviceManager, byte[] uid, byte[] atr) : base(deviceManager, uid, atr){
            
        }
    }
}
