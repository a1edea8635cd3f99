using System;

namespace Jalmevik.Forest
{
    /// <summary>
    /// Describes one column of a DataWindow layout. Flag-like fields such as KeyColumn, Identity,
    /// UpdateEnabled and AutoRetreive hold the literal strings "yes", "no" or "nodb" rather than
    /// booleans, so callers compare them as text. UpdateEnabled and AutoRetreive default to "no",
    /// while the other flag strings default to empty. x and y grow right and down from the window's
    /// top-left corner.
    /// </summary>
    public class DataWindowColumn
    {
        /// <summary>
        /// band
        /// 可选值 detail | header | footer | column
        /// </summary>
        public string Band = string.Empty;
        /// <summary>
        /// 字段名称
        /// </summary>
        public string ColumnName = string.Empty;
        /// <summary>
        /// 字段标题
        /// </summary>
        public string ColTitle = string.Empty;
        /// <summary>
        /// 字段数据类型，如：number、long、string、date等
        /// </summary>
		public string DwColumnType = string.Empty;
		/// <summary>
		/// 字段类型
		/// 可选值=char(100)，migmoney
		/// </summary>
		public string ColumnType = string.Empty;
		/// <summary>
		/// 类型
		/// </summary>
		public string Type = string.Empty;
		/// <summary>
		/// 字段长度
		/// </summary>
		public int ColumnLength = 0;
		/// <summary>
		/// 小数位数
		/// </summary>
		public int ColumnDot = 0;
        /// <summary>
        /// 用户类型
        /// </summary>
        public int UserType = 0;
        /// <summary>
        /// 是否可见
        /// </summary>
        public bool Visible = true;
        /// <summary>
        /// 数据类型名称
        /// 可选值: char(40), migmoney, sksh
        /// </summary>
        public string TypeName = string.Empty;
        /// <summary>
        /// 关键字字段
        /// 可选值: yes | no | nodb
        /// </summary>
        public string KeyColumn = string.Empty;
        /// <summary>
        /// 自增列•可选值: yes | no
        /// </summary>
        public string Identity = string.Empty;
        /// <summary>
        /// 是否可更新（修改）
        /// 可选值 : yes | no
        /// </summary>
        public string UpdateEnabled = "no";
        public string withfh = string.Empty;
        /// <summary>
        /// 窗口宽度
        /// </summary>
        public int dw_width = 0;
        /// <summary>
        /// 窗口高度
        /// </summary>
        public int dw_height = 0;
        /// <summary>
        /// 对窗口左上角的横坐标，左上角为起点  左从小到大
        /// </summary>
        public int x = 0;
        /// <summary>
        /// 对窗口左上角的竖坐标，左上角为起点  上从小到大
        /// </summary>
        public int y = 0;
        /// <summary>
        /// 键盘的访问次序
        /// </summary>
        public int tabsequence = 0;
        /// <summary>
        /// 绑定字段
        /// </summary>
        public string d_dddw_name = string.Empty;
        /// <summary>
        /// 自动刷新
        /// 可选值 : yes | no
        /// </summary>
        public string AutoRetreive = "no";
        /// <summary>
        /// 表达式 cpe_billdtxh + '' + cpe_dtcode
        /// </summary>
        public string Expression = string.Empty;
        /// <summary>
        /// 格式代码
        /// </summary>
        public string Format = string.Empty;
        /// <summary>
        /// 统计计算（如总计）
        /// </summary>
        public string ComputeColumn = string.Empty;
        /// <summary>
        /// 计算格式
        /// </summary>
        public string ComputeFormat = string.Empty;
    }
}
