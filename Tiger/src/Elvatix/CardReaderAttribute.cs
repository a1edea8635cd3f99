/*
 * Marks a class with a code string, which the constructor stores in the settable Code property.
 */
using System;

namespace Elvatix
{
    /// <summary>
    /// 代表一个设备必须的特性。
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class CardReaderAttribute : Attribute
    {
        public CardReaderAttribute(string code)
        {
            this.Code = code;
        }

        public string Code { get; set; }
    }
}
