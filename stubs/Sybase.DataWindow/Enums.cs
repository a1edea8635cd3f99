// Stand-in for the Sybase DataWindow .NET runtime (Sybase.DataWindow.dll): the enumerations the callers use.
namespace Sybase.DataWindow
{
	public enum DataBuffer { Primary = 0, Delete = 1, Filter = 2, Deleted = Delete }

	public enum RowStatus { NotModified = 0, DataModified = 1, New = 2, NewModified = 3 }

	public enum ItemChangedAction { Accept = 0, Reject = 1, RejectAndAllowFocusChange = 2 }

	public enum ItemErrorAction { Reject = 0, Accept = 1, RejectWithNoMessage = 2, AcceptWithNoMessage = 3 }

	public enum FileSaveAsType { Excel = 0, Text = 1, Csv = 2 }

	public enum BandType { Detail = 0, Header = 1, Footer = 2, Summary = 3, Foreground = 4, Background = 5, HeaderBand = Header }
}
