/*
 * Extension helpers for strings, xdic and xsql. They write barcode and QR code image files, offer
 * obsolete xdic getters, and turn a query result into a list of xdic.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using g;

namespace Jalmevik
{
    /// <summary>
    /// 联网顾客导出的扩展功能。
    /// </summary>
    public static class ext
    {
        /// <summary>
        /// Native export from BCEncode.dll that writes a barcode bitmap to lpszFileName and reports
        /// an error code through err.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("BCEncode.dll")]
        public static extern int MakeBarcodeBmpFile(string lpszFileName, int lDpi, int nBType, string lpszText, int nNarrow, int nWide, int nHeight, int nRotate, int nReadable, ref int err);

        /// <summary>
        /// 将礼品券的券号转条形码
        /// </summary>
        /// <param name="barcode">券号</param>
        /// <param name="as_path">生成条码图片路径</param>
        /// <param name="width">条码宽度</param>
        /// <remarks>青岛特殊业务逻辑</remarks>
        public static void to_Barcode(this string barcode, string as_path, int width)
        {
            int err = 0;
            // Calls the native writer at 300 dpi with fixed type, size and rotation settings.
            MakeBarcodeBmpFile(as_path, 300, 3, barcode, 1, 0, 40, 0, 4, ref err);
        }

        /// <summary>
        /// 取属性值
        /// </summary>
        [Obsolete]
        public static string str(this xdic dic, string name)
        {
            return dic.GetString(name);
        }

        /// <summary>
        /// 取属性值
        /// </summary>
        [Obsolete]
        public static Int32 int32(this xdic dic, string name)
        {
            return dic.GetInt32(name);
        }

        public static List<xdic> GetSQLJsonxxx(this xsql data, string sql, params object[] args)
        {
            List<xdic> result = new List<xdic>();
            System.Data.DataTable resultX = null;
            // The using block disposes the DataTable once every row has been converted.
            resultX = data.get_table(sql, args);
            using (resultX)
            {
                System.Data.DataColumnCollection cs = resultX.Columns;
                foreach (System.Data.DataRow dr in resultX.Rows)
                {
                    // Each row becomes an xdic through to_dic, which reuses the table's column
                    // collection for every row.
                    result.Add(dr.to_dic(cs));
                }
            }

            return result;
        }


        /// <summary>
        /// 生成二维码
        /// </summary>
        /// <param name="code">值</param>
        /// <param name="as_path">生成条码图片路径</param>
        /// <param name="width">条码宽度</param>
        public static void to_QrCode(this string code, string as_path, int width)
        {
            // File.Create creates or overwrites as_path, and the using block closes the file after
            // the PNG is written.
            using (Stream stream1 = File.Create(as_path))
            {
                Jalmevik.Forest.Util.qrcodetopngstream(code, width, stream1);

            }
        }
    }
}
