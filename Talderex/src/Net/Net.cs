/*
 * Numeric codes for packet types, hello entries, security and compression schemas, request methods
 * and response statuses. In the four enums that have it, Unknown is -1, which lies outside every
 * defined code.
 */
using System;
using System.Net.Sockets;
using Ionic.Zlib;

namespace Talderex.Net
{
    public enum SpePacketTypeEnum
    {
        Unknown = -1,
        Hello = 6,

        Reserved = 0,
        Frame = 3,
    }
    public enum SpeHelloEntryEnum
    {
        Unknown = -1,
        End = 0,
        Version = 1,
        SecuritySchema = 2,
        CompressSchema = 3,
    }
    public enum SpeSecuritySchemaEnum
    {
        Unknown = -1,
        None = 0,
        Swap = 1,
        AES = 2,
    }
    public enum SpeCompressSchemaEnum
    {
        Unknown = -1,
        None = 0,
        Deflate = 1,
        Ionic = 2,
    }

    public enum StapRequestMethodEnum
    {
        Authen = 9,
        Select = 11,
        Modify = 15,
    }
    public enum StapResponseStatusEnum
    {
        /// <summary>
        /// Error takes 255, the largest value a single byte can hold.
        /// </summary>
        OK = 0, Error = 255,
    }
}
