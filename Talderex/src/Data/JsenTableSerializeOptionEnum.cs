/*
 * Combinable flags: dbtype and clrtype may be set together; none is zero.
 */
namespace Talderex.Data
{
    [System.Flags]
    public enum JsenTableSerializeOptionEnum
    {
        none = 0, dbtype = 1, clrtype = 2,
    }
}
