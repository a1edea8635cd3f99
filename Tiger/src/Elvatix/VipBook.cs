using Jalmevik;

namespace Elvatix
{
    /// <summary>
    /// 代表一个卡片应具有的特性。
    /// </summary>
    public class VipBook
    {
        /// <summary>
        /// 创建一个新的账簿编号。
        /// </summary>
        /// <returns>表示账簿编号的字符串。</returns>
        public static string NewBookNumber()
        {
            // Goes through the guarded path, so VipDevice.Value must be set first.
            return ElvatixSchema.NewVipBookNumber();
        }
    }
}
