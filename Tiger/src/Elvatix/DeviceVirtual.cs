/*
 * A VipDevice that performs no hardware action: Beep does nothing, Invoke returns null, and every
 * read and write reports NoConnect.
 */
namespace Elvatix
{
    /// <summary>
    /// 虚设备类。
    /// </summary>
    public class DeviceVirtual : VipDevice
    {
        public override void Beep(bool okay)
        {
        }

        public override VipDeviceStatus Read(out string card_id)
        {
            // Read sets the card id to an empty string, so callers never receive null.
            card_id = string.Empty;
            return VipDeviceStatus.NoConnect;
        }

        public override VipDeviceStatus Write(string card_id)
        {
            return VipDeviceStatus.NoConnect;
        }

        public override object Invoke(string method, params object[] args)
        {
            return null;
        }
    }
}
