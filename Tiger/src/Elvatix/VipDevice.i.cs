/*
 * An exception that carries two integer codes: Message appends them to the base text, and Check
 * throws one when a condition fails.
 */
using System;
namespace Elvatix
{
    /// <summary>
    /// VIP 设备异常。
    /// </summary>
    public class VipDeviceException : Exception
    {
        public VipDeviceException() { }
        public VipDeviceException(int vipcode, int devcode, string message) : base(message) { this.VipCode = vipcode; this.DevCode = devcode; }
        public VipDeviceException(int vipcode, int devcode, string message, Exception innerException) : base(message, innerException) { this.VipCode = vipcode; this.DevCode = devcode; }
        /// <summary>
        /// Vip 卡机实体码。
        /// </summary>
        public int VipCode { get; set; }
        /// <summary>
        /// Vip 卡机设备码。
        /// </summary>
        public int DevCode { get; set; }
        /// <summary>
        /// 得到错误信息。
        /// </summary>
        public override string Message
        {
            get
            {
                // With message "read failed" and codes 3 and 5, Message returns "read failed
                // (3,5)"; the parameterless constructor leaves both codes at 0.
                return base.Message + " (" + this.VipCode.ToString() + "," + this.DevCode.ToString() + ")";
            }
        }

        /// <summary>
        /// 检查条件。
        /// </summary>
        public static void Check(bool condition, int vipcode, int devcode, string message)
        {
            // Returns quietly when condition is true, so callers pass the requirement that must
            // hold.
            if (condition) return;
            throw new VipDeviceException(vipcode, devcode, message);
        }


    }


}
