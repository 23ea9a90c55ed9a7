// Stand-in for the outside library Gibbed.IO, which no package registry serves: only the Stream
// helpers that this project calls, written from their callers.
using System;
using System.IO;

namespace Gibbed.IO
{
    public enum Endian
    {
        Little,
        Big,
    }

    public static class StreamHelpers
    {
        private static ulong ReadValue(Stream stream, int size, Endian endian)
        {
            byte[] data = new byte[size];
            if (stream.Read(data, 0, size) != size)
            {
                throw new EndOfStreamException();
            }
            ulong value = 0;
            for (int i = 0; i < size; i++)
            {
                value = value << 8 | data[endian == Endian.Little ? size - 1 - i : i];
            }
            return value;
        }

        private static void WriteValue(Stream stream, ulong value, int size)
        {
            for (int i = 0; i < size; i++)
            {
                stream.WriteByte((byte)(value >> 8 * i));
            }
        }

        public static ushort ReadValueU16(this Stream stream, Endian endian = Endian.Little)
        {
            return (ushort)ReadValue(stream, 2, endian);
        }

        public static uint ReadValueU32(this Stream stream, Endian endian = Endian.Little)
        {
            return (uint)ReadValue(stream, 4, endian);
        }

        public static ulong ReadValueU64(this Stream stream, Endian endian = Endian.Little)
        {
            return ReadValue(stream, 8, endian);
        }

        public static void WriteValueU16(this Stream stream, ushort value)
        {
            WriteValue(stream, value, 2);
        }

        public static void WriteValueU32(this Stream stream, uint value)
        {
            WriteValue(stream, value, 4);
        }

        public static void WriteValueU64(this Stream stream, ulong value)
        {
            WriteValue(stream, value, 8);
        }

        /// <summary>
        /// Copies length bytes from the input's position.
        /// </summary>
        public static void WriteFromStream(this Stream stream, Stream input, long length)
        {
            byte[] buffer = new byte[0x10000];
            while (length > 0)
            {
                int read = input.Read(buffer, 0, (int)Math.Min(length, buffer.Length));
                if (read == 0)
                {
                    throw new EndOfStreamException();
                }
                stream.Write(buffer, 0, read);
                length -= read;
            }
        }

        /// <summary>
        /// Reads size bytes into a new stream positioned at its start.
        /// </summary>
        public static MemoryStream ReadToMemoryStream(this Stream stream, long size)
        {
            MemoryStream memoryStream = new MemoryStream();
            memoryStream.WriteFromStream(stream, size);
            memoryStream.Position = 0;
            return memoryStream;
        }
    }
}
