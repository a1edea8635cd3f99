/*
 * Holds sub-application and window identifiers plus a window state.
 */
using g;

namespace Jalmevik.Forest
{
	public class module
	{
		public string subapp_id=string.Empty;
		public string sub_name=string.Empty;
		public string window_name=string.Empty;
		public string window_state=string.Empty;
	}
}
