/*
 * Writers that append values to a MemoryStream and return the same stream, so that calls can be
 * chained.
 */
using System;
using System.IO;
using System.Text;

namespace Calmezo.Connector
{
    public static class MemoryStreamExtensions
    {
        public static MemoryStream Write(this MemoryStream stream, string value)
        {
            // ASCII encoding turns any character outside that range into '?', and no length or
            // terminator is written.
            return stream.Write(Encoding.ASCII.GetBytes(value));
        }

        public static MemoryStream Write(this MemoryStream stream, int value)
        {
            // BitConverter writes 4 bytes for int and uint and 2 bytes for char, in the machine's
            // byte order.
            return stream.Write(BitConverter.GetBytes(value));
        }

        public static MemoryStream Write(this MemoryStream stream, char value)
        {
            return stream.Write(BitConverter.GetBytes(value));
        }

        public static MemoryStream Write(this MemoryStream stream, uint value)
        {
            return stream.Write(BitConverter.GetBytes(value));
        }

        public static MemoryStream Write(this MemoryStream stream, byte[] value)
        {
            stream.Write(value, 0, value.Length);
            return stream;
        }

        public static MemoryStream Write(this MemoryStream stream, byte data)
        {
            stream.WriteByte(data);
            return stream;
        }
    }
}
