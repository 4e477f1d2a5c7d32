// Stand-in for the host image editor's stream helpers, written from this plug-in's callers.
using System.IO;

namespace PaintDotNet.IO
{
    // Little-endian reads and writes; a read past the end throws EndOfStreamException.
    public static class StreamExtensions
    {
        public static uint ReadUInt32(this Stream stream)
        {
            return new BinaryReader(stream).ReadUInt32();
        }

        public static int ReadInt32(this Stream stream)
        {
            return new BinaryReader(stream).ReadInt32();
        }

        public static ushort ReadUInt16(this Stream stream)
        {
            return new BinaryReader(stream).ReadUInt16();
        }

        public static void WriteInt32(this Stream stream, int value)
        {
            new BinaryWriter(stream).Write(value);
        }

        public static void WriteInt16(this Stream stream, short value)
        {
            new BinaryWriter(stream).Write(value);
        }
    }
}
