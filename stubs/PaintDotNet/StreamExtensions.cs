// Stand-in for the host image editor's stream helpers, written from this plug-in's callers.
using System.IO;

namespace PaintDotNet.IO
{
    /// <summary>
    /// Little-endian reads and writes; a read past the end throws EndOfStreamException.
    /// </summary>
    public static class StreamExtensions
    {
        public static uint ReadUInt32(this Stream stream)
        {
            return ReadLittleEndian(stream, 4);
        }

        public static int ReadInt32(this Stream stream)
        {
            return (int)ReadLittleEndian(stream, 4);
        }

        public static ushort ReadUInt16(this Stream stream)
        {
            return (ushort)ReadLittleEndian(stream, 2);
        }

        public static void WriteInt32(this Stream stream, int value)
        {
            WriteLittleEndian(stream, value, 4);
        }

        public static void WriteInt16(this Stream stream, short value)
        {
            WriteLittleEndian(stream, value, 2);
        }

        private static uint ReadLittleEndian(Stream stream, int count)
        {
            uint value = 0;
            for (int i = 0; i < count; i++)
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    throw new EndOfStreamException();
                }
                value |= (uint)b << (8 * i);
            }
            return value;
        }

        private static void WriteLittleEndian(Stream stream, int value, int count)
        {
            for (int i = 0; i < count; i++)
            {
                stream.WriteByte((byte)(value >> (8 * i)));
            }
        }
    }
}
