using g;
using Jalmevik.Forest;

namespace Jalmevik.Forest.Plate_No
{
    /// <summary> 深圳捷聪 </summary>
    public class n_plate_szjc : n_plate
    {
        /// <summary>
        /// 余额查询
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        public override xdic GetPlateStatus(xdic rs)
        {
            string url = string.Empty;
            // Builds the address but returns null without sending.
            url = this.url + "/router/api";

            return null;
        }


        /// <summary> 基地看样地址 </summary>
        public string url = "https://open-gateway.icecloud-car.com";

    }

}
