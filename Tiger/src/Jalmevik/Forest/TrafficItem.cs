/*
 * Holds an item, a name and SQL, plus a start time with a fixed default.
 */
using System;

namespace Jalmevik.Forest
{
    public class TrafficItem
    {
        public string Item = string.Empty;
        public string Name = string.Empty;
        public string SQL = string.Empty;
        public DateTime StartTime = new DateTime(2000, 1, 1, 0, 0, 0);
    }
}
