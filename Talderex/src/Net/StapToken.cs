/*
 * Abstract token that adds nothing to SnowTcpServerToken, and only subclasses can construct it.
 */
using System.Net.Sockets;

namespace Talderex.Net
{
    public abstract class StapToken : SnowTcpServerToken
    {
        protected StapToken() { }

    }
}
