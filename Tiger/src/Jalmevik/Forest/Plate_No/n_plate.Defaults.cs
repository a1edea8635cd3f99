using g;

namespace Jalmevik.Forest.Plate_No
{
    /// <summary>
    /// 车牌对接基类：各车场接口的默认实现。基类不对接任何车场，查询与支付都返回 null，由子类覆盖。
    /// </summary>
    public partial class n_plate
    {
        /// <summary>
        /// 车牌查询
        /// </summary>
        public virtual xdic GetPlateStatus(xdic rs)
        {
            return null;
        }

        /// <summary>
        /// 折扣支付接口
        /// </summary>
        public virtual xdic DiscountPay(xdic rs)
        {
            return null;
        }

        /// <summary>
        /// 参数签名
        /// </summary>
        public virtual string GenerateSign(object parm, string as_apb_nonce)
        {
            return null;
        }
    }
}
