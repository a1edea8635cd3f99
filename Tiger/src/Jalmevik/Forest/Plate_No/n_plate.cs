/*
 * Turns a plate-service type string into a working client and defines the two calls every client
 * offers. Create maps each of three known type strings to a class name in this namespace and
 * builds that class by name through Activator. Callers then set sys_token and call GetPlateStatus
 * or DiscountPay on the returned object. Any failure while picking or building the class gives
 * null, not an exception, so callers must check the result.
 */
using g;
using System;

namespace Jalmevik.Forest.Plate_No
{
    public interface IPlate_No
    {
        xdic GetPlateStatus(xdic rs);
        /// <summary>
        /// 折扣支付接口
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        xdic DiscountPay(xdic rs);

    }

    /// <summary>
    /// 车牌对接基类
    /// </summary>
    public partial class n_plate : HttpInterface, IDisposable, IPlate_No
    {
        /// <summary>
        /// 连接生产
        /// </summary>
        /// <param name="ls_type"></param>
        /// <returns></returns>
        public static n_plate Create(string ls_type)
        {
            n_plate priceTag = null;
            string file = string.Empty;
            string as_conn_id = string.Empty;
            System.Runtime.Remoting.ObjectHandle obj = null;

            while (true)
            {
                try
                {
                    switch (ls_type)
                    {
                        case "深圳捷聪":
                            as_conn_id = "n_plate_szjc";
                            break;
                        case "深圳零一":
                            as_conn_id = "n_plate_szly";
                            break;
                        case "河南创菱":
                            as_conn_id = "n_plate_hncl";
                            break;
                    }

                    // A null assembly name makes Activator look in the executing assembly. An
                    // unmatched ls_type leaves as_conn_id empty, so the type name ends in a dot
                    // and the lookup throws; the empty catch then leaves priceTag null, and the
                    // break returns it.
                    obj = Activator.CreateInstance(null, "Jalmevik.Forest.Plate_No." + as_conn_id);
                    priceTag = (n_plate)obj.Unwrap();
                }
                catch { }

                break;
            }

            return priceTag;
        }

        public xdic sys_token { get; set; }
        public string ErrorMessage = string.Empty;

        public void Dispose()
        {            
        }
    }

}
