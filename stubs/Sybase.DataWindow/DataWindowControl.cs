// Stand-in for the Sybase DataWindow .NET runtime (Sybase.DataWindow.dll): DataWindowControl, here a plain
// WinForms UserControl over the headless DataWindow (DwModel). It draws nothing and has no edit control, so
// the DataWindow events come only from the calls below (Create, ScrollToRow, SetColumn) or from a subclass.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sybase.DataWindow
{
	public class DataWindowControl : UserControl
	{
		internal readonly DwModel Dw = new DwModel();
		private string dataWindowObject = string.Empty;
		private Point mouse;

		public string LibraryList { get { return Dw.LibraryList; } set { Dw.LibraryList = value ?? string.Empty; } }

		/// <summary>The DataWindow object's name; its definition is read from name.srd in a LibraryList folder when there is one.</summary>
		public string DataWindowObject
		{
			get { return dataWindowObject; }
			set
			{
				dataWindowObject = value ?? string.Empty;
				string syntax = dataWindowObject.Length == 0 ? null : Dw.LoadFromLibrary(dataWindowObject);
				if (syntax != null) Create(syntax);
			}
		}

		public int RowCount => Dw.Primary.Count;
		public int FilteredCount => Dw.Filtered.Count;
		public int DeletedCount => Dw.Deleted.Count;
		public int ModifiedCount => Dw.ModifiedCount;
		public int CurrentRow => Dw.CurrentRow;

		/// <summary>The object under the point of the last mouse event.</summary>
		public ObjectAtPointer ObjectUnderMouse => Dw.ObjectAt(mouse.X, mouse.Y);

		public void Create(string syntax)
		{
			Dw.Create(syntax);
			OnDataWindowCreated(new DataWindowCreatedEventArgs());
			Invalidate();
		}

		public string Describe(string property) => Dw.Describe(property);
		public string Modify(string modString) => Dw.Modify(modString);
		public string GetProperty(string property) => Dw.Describe(property);

		public int InsertRow(int row) => FollowCurrentRow(Dw.InsertRow(row));
		public bool DeleteRow(int row) => FollowCurrentRow(Dw.DeleteRow(row));
		public void Reset() => Dw.Reset();
		public void ResetUpdate() => Dw.ResetUpdate();
		public int FindRow(string expression, int startRow, int endRow) => Dw.FindRow(expression, startRow, endRow);
		public void SetSort(string expression) => Dw.SetSort(expression);
		public void Sort() => Dw.Sort();
		public void SetFilter(string expression) => Dw.SetFilter(expression);
		public void Filter() => Dw.Filter();
		public RowStatus GetRowStatus(int row, DataBuffer buffer) => Dw.RowAt(row, buffer).Status;

		public bool IsItemNull(int row, string column) => Dw.IsNull(row, column, DataBuffer.Primary, false);
		public bool IsItemNull(int row, string column, DataBuffer buffer, bool originalValue) => Dw.IsNull(row, column, buffer, originalValue);
		public string GetItemString(int row, string column) => Dw.GetString(row, column, DataBuffer.Primary, false);
		public string GetItemString(int row, string column, DataBuffer buffer, bool originalValue) => Dw.GetString(row, column, buffer, originalValue);
		public double GetItemDouble(int row, string column) => (double)Dw.GetDecimal(row, column, DataBuffer.Primary, false);
		public double GetItemDouble(int row, string column, DataBuffer buffer, bool originalValue) => (double)Dw.GetDecimal(row, column, buffer, originalValue);
		public decimal GetItemDecimal(int row, string column) => Dw.GetDecimal(row, column, DataBuffer.Primary, false);
		public decimal GetItemDecimal(int row, string column, DataBuffer buffer, bool originalValue) => Dw.GetDecimal(row, column, buffer, originalValue);
		public DateTime GetItemDate(int row, string column) => Dw.GetDateTime(row, column, DataBuffer.Primary, false).Date;
		public DateTime GetItemDate(int row, string column, DataBuffer buffer, bool originalValue) => Dw.GetDateTime(row, column, buffer, originalValue).Date;
		public DateTime GetItemDateTime(int row, string column) => Dw.GetDateTime(row, column, DataBuffer.Primary, false);
		public DateTime GetItemDateTime(int row, string column, DataBuffer buffer, bool originalValue) => Dw.GetDateTime(row, column, buffer, originalValue);
		public DateTime GetItemTime(int row, string column, DataBuffer buffer, bool originalValue) => Dw.GetDateTime(row, column, buffer, originalValue);

		public void SetItemString(int row, string column, string value) => Dw.SetValue(row, column, value);
		public void SetItemDouble(int row, string column, double value) => Dw.SetValue(row, column, value);
		public void SetItemDecimal(int row, string column, decimal value) => Dw.SetValue(row, column, value);
		public void SetItemDate(int row, string column, DateTime value) => Dw.SetValue(row, column, value.Date);
		public void SetItemDateTime(int row, string column, DateTime value) => Dw.SetValue(row, column, value);
		public void SetItemNull(int row, string column) => Dw.SetValue(row, column, null);

		public DataWindowChild GetChild(string column) => new DataWindowChild(Dw.GetChild(column));

		/// <summary>There is no edit control whose text could be pending, so nothing can fail validation.</summary>
		public bool AcceptText() => true;

		/// <summary>Selects (or clears) a row; row 0 means every row.</summary>
		public void SelectRow(int row, bool select)
		{
			if (row == 0) Dw.Primary.ForEach(r => r.Selected = select);
			else if (row >= 1 && row <= Dw.Primary.Count) Dw.Primary[row - 1].Selected = select;
		}

		public bool IsSelected(int row) => row >= 1 && row <= Dw.Primary.Count && Dw.Primary[row - 1].Selected;

		private int focusRow;

		/// <summary>Raises RowFocusChanged when an insert or delete moved the current row (first row inserted, last one deleted).</summary>
		private T FollowCurrentRow<T>(T result)
		{
			if (Dw.CurrentRow != focusRow && Dw.CurrentRow > 0) OnRowFocusChanged(new RowFocusChangedEventArgs(focusRow = Dw.CurrentRow));
			focusRow = Dw.CurrentRow;
			return result;
		}

		/// <summary>Makes a row current, raising RowFocusChanged when the current row changes.</summary>
		public void ScrollToRow(int row)
		{
			if (row > Dw.Primary.Count) row = Dw.Primary.Count;
			if (row < 1 || row == Dw.CurrentRow) return;
			Dw.CurrentRow = focusRow = row;
			OnRowFocusChanged(new RowFocusChangedEventArgs(row));
		}

		/// <summary>Makes a column current, raising ItemFocusChanged.</summary>
		public void SetColumn(string column)
		{
			if (Dw.ColumnIndex(column) < 0 && Dw.FindObject(column) == null) throw new ArgumentException("SetColumn: unknown column " + column);
			Dw.CurrentColumn = column;
			OnItemFocusChanged(new ItemFocusChangedEventArgs(Dw.CurrentRow, column));
		}

		/// <summary>The number (id) of the current column; 0 when there is none.</summary>
		public int GetColumnNumber() => Dw.ColumnIndex(Dw.CurrentColumn) + 1;

		public void SetRedrawOff() { }
		public void SetRedrawOn() => Invalidate();

		protected override void OnMouseDown(MouseEventArgs e) { mouse = e.Location; base.OnMouseDown(e); }
		protected override void OnMouseUp(MouseEventArgs e) { mouse = e.Location; base.OnMouseUp(e); }
		protected override void OnMouseMove(MouseEventArgs e) { mouse = e.Location; base.OnMouseMove(e); }

		protected virtual void OnDataWindowCreated(DataWindowCreatedEventArgs e) { }
		protected virtual void OnDbError(DbErrorEventArgs e) { }
		protected virtual void OnEditChanged(EditChangedEventArgs e) { }
		protected virtual void OnItemChanged(ItemChangedEventArgs e) { }
		protected virtual void OnItemError(ItemErrorEventArgs e) { }
		protected virtual void OnItemFocusChanged(ItemFocusChangedEventArgs e) { }
		protected virtual void OnRowFocusChanged(RowFocusChangedEventArgs e) { }
		protected virtual void OnScrollHorizontal(ScrollHorizontalEventArgs e) { }
	}
}
