/*
 * Pairs a product code with a total quantity; the caller chooses both types.
 */
namespace Jalmevik.Forest.wms
{
    /// <summary>
    /// 汇总行：商品代码与合计数量。
    /// </summary>
    public class CodeAmount<T1, T2>
    {
        public T1 code;
        public T2 amount;

        public CodeAmount(T1 code, T2 amount)
        {
            this.code = code;
            this.amount = amount;
        }
    }
}
