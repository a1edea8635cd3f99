// Stand-in for the Sybase DataWindow .NET runtime (Sybase.DataWindow.dll): event arguments and the
// object-under-pointer description.
using System;

namespace Sybase.DataWindow
{
	public class DataWindowCreatedEventArgs : EventArgs { }

	public class DbErrorEventArgs : EventArgs
	{
		public DbErrorEventArgs(int row, string message) { RowNumber = row; Message = message; }
		public int RowNumber { get; }
		public string Message { get; }
	}

	public class ItemChangedEventArgs : EventArgs
	{
		public ItemChangedEventArgs(int row, string column, string data) { RowNumber = row; ColumnName = column; Data = data; }
		public int RowNumber { get; }
		public string ColumnName { get; }
		public string Data { get; }
		public ItemChangedAction Action { get; set; } = ItemChangedAction.Accept;
	}

	public class EditChangedEventArgs : EventArgs
	{
		public EditChangedEventArgs(int row, string column, string data) { RowNumber = row; ColumnName = column; Data = data; }
		public int RowNumber { get; }
		public string ColumnName { get; }
		public string Data { get; }
	}

	public class ItemErrorEventArgs : EventArgs
	{
		public ItemErrorEventArgs(int row, string column, string data) { RowNumber = row; ColumnName = column; Data = data; }
		public int RowNumber { get; }
		public string ColumnName { get; }
		public string Data { get; }
		public ItemErrorAction Action { get; set; } = ItemErrorAction.Reject;
	}

	public class ItemFocusChangedEventArgs : EventArgs
	{
		public ItemFocusChangedEventArgs(int row, string column) { RowNumber = row; ColumnName = column; }
		public int RowNumber { get; }
		public string ColumnName { get; }
	}

	public class RowFocusChangedEventArgs : EventArgs
	{
		public RowFocusChangedEventArgs(int row) { RowNumber = row; }
		public int RowNumber { get; }
	}

	public class ScrollHorizontalEventArgs : EventArgs
	{
		public ScrollHorizontalEventArgs(int position) { ScrollPosition = position; }
		public int ScrollPosition { get; }
	}

	/// <summary>A drawn object of a DataWindow ("datawindow" itself when the pointer is over no object).</summary>
	public class GraphicObject
	{
		public GraphicObject(string name) { Name = name; }
		public string Name { get; }
	}

	public class Band
	{
		public Band(BandType type) { Type = type; }
		public BandType Type { get; }
	}

	/// <summary>What lies under the pointer: the object, its band and the row (0 outside the detail band).</summary>
	public class ObjectAtPointer
	{
		public ObjectAtPointer() : this(new GraphicObject("datawindow"), new Band(BandType.Detail), 0) { }
		public ObjectAtPointer(GraphicObject gob, Band band, int row) { Gob = gob; Band = band; RowNumber = row; }
		public GraphicObject Gob { get; }
		public Band Band { get; }
		public int RowNumber { get; }
	}
}
