using System;
using System.Buffers.Binary;
using System.Text;

namespace CLIFileRW
{
    /// <summary>
    /// The bytes of a file, read whole
    /// </summary>
    public class MappedView
    {
        byte[] data;

        /// <summary>
        /// Reads the file at the specified path
        /// </summary>
        public MappedView(string path)
        {
            data = System.IO.File.ReadAllBytes(path);
        }

        /// <summary>
        /// The position at the start of the file, running to its end
        /// </summary>
        internal MapPtr Begin { get { return new MapPtr(data, 0, data.Length); } }

        /// <summary>
        /// A position in the bytes of a file, with the number of bytes that belong to it
        /// </summary>
        public struct MapPtr
        {
            internal byte[] Data;
            internal int Offset;
            public readonly long Length;

            internal MapPtr(byte[] d, int offset, long length)
            {
                Data = d; Offset = offset; Length = length;
            }

            /// <summary>
            /// The position of the specified one, with the specified length
            /// </summary>
            public MapPtr(MapPtr at, long length)
            {
                Data = at.Data; Offset = at.Offset; Length = length;
            }

            public byte this[int i] { get { return Data[Offset + i]; } }

            /// <summary>
            /// Moves on n bytes; the length is n smaller
            /// </summary>
            public static MapPtr operator +(MapPtr p, int n)
            {
                return new MapPtr(p.Data, p.Offset + n, p.Length - n);
            }

            /// <summary>
            /// Reads a little-endian int at the position, bounded by the file only
            /// </summary>
            public static explicit operator int(MapPtr p)
            {
                return BinaryPrimitives.ReadInt32LittleEndian(p.Data.AsSpan(p.Offset));
            }

            /// <summary>
            /// Reads a little-endian short at the position, bounded by the file only
            /// </summary>
            public static explicit operator short(MapPtr p)
            {
                return BinaryPrimitives.ReadInt16LittleEndian(p.Data.AsSpan(p.Offset));
            }
        }

        /// <summary>
        /// A string stored as UTF-8 and ended by a 0 byte
        /// </summary>
        public struct UTFRawString
        {
            MapPtr p;

            public static explicit operator UTFRawString(MapPtr p)
            {
                UTFRawString s;
                s.p = p;
                return s;
            }

            public static implicit operator string(UTFRawString s)
            {
                int end = Array.IndexOf(s.p.Data, (byte)0, s.p.Offset);
                if (end < 0) end = s.p.Data.Length;
                return Encoding.UTF8.GetString(s.p.Data, s.p.Offset, end - s.p.Offset);
            }
        }
    }
}
