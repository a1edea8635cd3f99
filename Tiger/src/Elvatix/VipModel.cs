using Jalmevik;

namespace Elvatix
{
    /// <summary>
    /// 数据实体模型
    /// </summary>
    public class VipModel
    {
    }
}
