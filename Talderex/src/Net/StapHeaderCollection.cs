using System.Collections.Generic;

namespace Talderex.Net
{
    public partial class StapHeaderCollection : Dictionary<string,string>
    {
    }
}
