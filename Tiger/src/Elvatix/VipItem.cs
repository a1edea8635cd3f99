using Jalmevik;

namespace Elvatix
{
    /// <summary>
    /// 可存储卡记录的基础类。
    /// </summary>
    public abstract class VipItem : VipModel
    {
        /// <summary>
        /// Internal abstract, so only types in this assembly can implement WriteBy.
        /// </summary>
        internal abstract void WriteBy(string cardnum, int factor);

        /// <summary>
        /// 获取 ID。
        /// </summary>
        public int CardID { get; set; }
    }
}
