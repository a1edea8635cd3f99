using System.Collections.Generic;

namespace Talderex.Net
{
    public class StapHeaderCollection : Dictionary<string,string>
    {
    }
}
