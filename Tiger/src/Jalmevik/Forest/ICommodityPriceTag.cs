namespace Jalmevik.Forest
{
    /// <summary>
    /// 商品资料对外推送接口（电子价签、网店）的标记接口。
    /// </summary>
    public interface ICommodityPriceTag
    {
    }
}
