// Stand-in for the Sybase DataWindow .NET runtime (Sybase.DataWindow.dll): DataWindowChild, the DataWindow
// behind a column's drop-down (see DwModel.GetChild for where its definition comes from).
using System;

namespace Sybase.DataWindow
{
	public class DataWindowChild
	{
		internal readonly DwModel Dw;

		internal DataWindowChild(DwModel model) { Dw = model; }

		public int RowCount => Dw.Primary.Count;

		public string Describe(string property) => Dw.Describe(property);
		public string Modify(string modString) => Dw.Modify(modString);
		public int InsertRow(int row) => Dw.InsertRow(row);
		public bool DeleteRow(int row) => Dw.DeleteRow(row);
		public int FindRow(string expression, int startRow, int endRow) => Dw.FindRow(expression, startRow, endRow);
		public void Reset() => Dw.Reset();
		public void SetFilter(string expression) => Dw.SetFilter(expression);
		public void Filter() => Dw.Filter();
		public void SetSort(string expression) => Dw.SetSort(expression);
		public void Sort() => Dw.Sort();

		public int ImportString(string text, FileSaveAsType type)
		{
			// Any type other than Text throws here, whereas the Sybase runtime's ImportString also
			// accepts other formats such as CSV and XML.
			if (type != FileSaveAsType.Text) throw new NotSupportedException("ImportString: only tab-separated text is supported");
			return Dw.ImportString(text);
		}

		public bool IsItemNull(int row, string column) => Dw.IsNull(row, column, DataBuffer.Primary, false);
		public string GetItemString(int row, string column) => Dw.GetString(row, column, DataBuffer.Primary, false);
		public decimal GetItemDecimal(int row, string column) => Dw.GetDecimal(row, column, DataBuffer.Primary, false);
		public DateTime GetItemDateTime(int row, string column) => Dw.GetDateTime(row, column, DataBuffer.Primary, false);
		public void SetItemString(int row, string column, string value) => Dw.SetValue(row, column, value);
		public void SetItemDouble(int row, string column, double value) => Dw.SetValue(row, column, value);
		public void SetItemDateTime(int row, string column, DateTime value) => Dw.SetValue(row, column, value);
		public void SetItemNull(int row, string column) => Dw.SetValue(row, column, null);
	}
}
