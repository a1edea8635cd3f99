/*
 * Six log levels, L0 to L5, numbered 0 through 5.
 */
namespace Talderex
{
    public enum LogLevel : int
    {
        L0, L1, L2, L3, L4, L5
    }
}
