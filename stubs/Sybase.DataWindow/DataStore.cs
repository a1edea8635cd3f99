// Stand-in for the Sybase DataWindow .NET runtime (Sybase.DataWindow.dll): DataStore, a DataWindow without
// a window. It has no print engine.
using System;

namespace Sybase.DataWindow
{
	public class DataStore : IDisposable
	{
		internal readonly DwModel Dw = new DwModel();

		public string LibraryList { get { return Dw.LibraryList; } set { Dw.LibraryList = value ?? string.Empty; } }
		public int RowCount => Dw.Primary.Count;

		public void Create(string syntax) => Dw.Create(syntax);
		public string Describe(string property) => Dw.Describe(property);
		public string Modify(string modString) => Dw.Modify(modString);
		public int InsertRow(int row) => Dw.InsertRow(row);

		/// <summary>There is no print engine behind this stand-in.</summary>
		public void Print()
		{
			// Unlike the Sybase DataStore, whose Print sends its rows to the printer, this stub
			// always throws NotSupportedException.
			throw new NotSupportedException("DataStore.Print: the DataWindow stand-in has no print engine (printer " + Dw.Dw.Get("printer", "?") + ")");
		}

		public bool IsItemNull(int row, string column) => Dw.IsNull(row, column, DataBuffer.Primary, false);
		public string GetItemString(int row, string column) => Dw.GetString(row, column, DataBuffer.Primary, false);
		public double GetItemDouble(int row, string column) => (double)Dw.GetDecimal(row, column, DataBuffer.Primary, false);
		public decimal GetItemDecimal(int row, string column) => Dw.GetDecimal(row, column, DataBuffer.Primary, false);
		public DateTime GetItemDate(int row, string column) => Dw.GetDateTime(row, column, DataBuffer.Primary, false).Date;
		public DateTime GetItemDateTime(int row, string column) => Dw.GetDateTime(row, column, DataBuffer.Primary, false);
		public void SetItemString(int row, string column, string value) => Dw.SetValue(row, column, value);
		public void SetItemDecimal(int row, string column, decimal value) => Dw.SetValue(row, column, value);
		public void SetItemDateTime(int row, string column, DateTime value) => Dw.SetValue(row, column, value);

		public void Dispose() { }
	}
}
