/*
 * Reads the metadata heaps (blob, strings and user strings), method body headers and IL targets
 * straight from a mapped view of the file. The heaps decode compressed length prefixes and check
 * each entry against the heap size before handing out a sub-pointer, throwing
 * BadImageFormatException on malformed data. MethodBody splits a body into header, IL and the
 * exception-handling section after them, and hands the IL to a cursor. Target orders IL offsets so
 * they can be resolved as labels.
 */
using System;
using System.Text;
using System.Reflection;
using System.Reflection.Emit;

namespace CLIFileRW
{
    using BT = MappedView.MapPtr;

    /// <summary>
    /// Blob Heap Reader
    /// </summary>
    public class BlobHeap
    {
        internal MappedView.MapPtr Base;
        internal bool Large;
        /// <summary>
        /// Width in bytes of a blob index in the tables: 4 for a large heap, else 2.
        /// </summary>
        internal int IndexSize;

        public MappedView.MapPtr Begin { get { return Base; } }
        public int Size { get { return (int)Base.Length; } }

        internal BlobHeap(MappedView.MapPtr p, bool large)
        {
            Base = p; Large = large; IndexSize = large ? 4 : 2;
        }

        static MappedView.MapPtr GetPtr(MappedView.MapPtr p)
        {
            // The first byte's top bits give the header length (0 gives 1 byte, 10 gives 2 bytes,
            // anything else 4) and the remaining bits give the blob length; the result starts
            // after the header.
            if ((p[0] & 0x80) == 0)
                return new MappedView.MapPtr(p + 1, p[0]);
            else if ((p[0] & 0x40) == 0)
                return new MappedView.MapPtr(p + 2, ((p[0] & 0x7F) << 8) | (p[1] & 0xFF));
            else
                return new MappedView.MapPtr(p + 4, ((p[0] & 0x3F) << 24) | (p[1] << 16) | (p[2] << 8) | (p[3] & 0xFF));
        }

        MappedView.MapPtr At(int i)
        {
            if (i < 0 || i >= Base.Length)
                throw new BadImageFormatException("Blob heap index out of range");
            MappedView.MapPtr p = Base + i;
            // Both the header length and the blob length are checked against what remains. In a
            // 100-byte heap, an entry at 95 with header byte 0x10 claims 16 bytes but only 4
            // follow, so it throws.
            int hdr = (p[0] & 0x80) == 0 ? 1 : ((p[0] & 0x40) == 0 ? 2 : 4);
            if (Base.Length - i < hdr)
                throw new BadImageFormatException("Blob length exceeds heap size");
            MappedView.MapPtr r = GetPtr(p);
            if (r.Length > Base.Length - i - hdr)
                throw new BadImageFormatException("Blob length exceeds heap size");
            return r;
        }

        public MappedView.MapPtr Access(MappedView.MapPtr idx)
        {
            // A small index is read as two bytes and masked to unsigned: 0x8001 reads as short
            // -32767 and becomes 32769.
            int i = Large ? (int)idx : ((short)idx & 0xFFFF);
            return At(i);
        }

        /// <summary>
        /// Takes a plain heap offset, with no handling of index width.
        /// </summary>
        public MappedView.MapPtr this[int idx] { get { return At(idx); } }
    }

    /// <summary>
    /// Strings Heap Reader
    /// </summary>
    public class StringsHeap
    {
        internal MappedView.MapPtr Base;
        internal bool Large;
        internal int IndexSize;

        public MappedView.MapPtr Begin { get { return Base; } }

        internal StringsHeap(MappedView.MapPtr p, bool large)
        {
            Base = p; Large = large; IndexSize = large ? 4 : 2;
        }

        public string Access(MappedView.MapPtr idx)
        {
            int i = Large ? (int)idx : ((short)idx & 0xFFFF);
            if (i < 0 || i >= Base.Length)
                throw new BadImageFormatException("Strings heap index out of range");
            // Only the start offset is bounds-checked here.
            return (MappedView.UTFRawString)(Base + i);
        }

        public string this[int idx]
        {
            get
            {
                if (idx < 0 || idx >= Base.Length)
                    throw new BadImageFormatException("Strings heap index out of range");
                return (MappedView.UTFRawString)(Base + idx);
            }
        }
    }

    /// <summary>
    /// User Strings Heap Reader
    /// </summary>
    public class UserStringsHeap
    {
        internal MappedView.MapPtr Base;

        public MappedView.MapPtr Begin { get { return Base; } }

        internal UserStringsHeap(MappedView.MapPtr p)
        {
            Base = p;
        }

        static MappedView.MapPtr GetPtr(MappedView.MapPtr p)
        {
            if ((p[0] & 0x80) == 0)
                return new MappedView.MapPtr(p + 1, p[0]);
            if ((p[0] & 0x40) == 0)
                return new MappedView.MapPtr(p + 2, ((p[0] & 0x7F) << 8) | (p[1] & 0xFF));
            else
                return new MappedView.MapPtr(p + 4, ((p[0] & 0x3F) << 24) | (p[1] << 16) | (p[2] << 8) | (p[3] & 0xFF));
        }

        MappedView.MapPtr At(int i)
        {
            if (i < 0 || i >= Base.Length)
                throw new BadImageFormatException("User strings heap index out of range");
            MappedView.MapPtr p = Base + i;
            int hdr = (p[0] & 0x80) == 0 ? 1 : ((p[0] & 0x40) == 0 ? 2 : 4);
            if (Base.Length - i < hdr)
                throw new BadImageFormatException("User string length exceeds heap size");
            MappedView.MapPtr r = GetPtr(p);
            if (r.Length > Base.Length - i - hdr)
                throw new BadImageFormatException("User string length exceeds heap size");
            return r;
        }

        public string this[int idx]
        {
            get 
            {
                MappedView.MapPtr r=At(idx);
                StringBuilder sb = new StringBuilder((int)r.Length / 2);
                // Each step converts the bytes at r to one char and advances two bytes. The loop
                // stops once fewer than two bytes remain, so an odd final byte is not appended.
                for (; r.Length > 1; r+=2) sb.Append((char)(int)r);
                return sb.ToString();
            }
        }
    }

    /// <summary>
    /// Method body header and IL reader
    /// </summary>
    public class MethodBody
    {
        MappedView.MapPtr Base;
        MappedView.MapPtr Body;
        CLIFile File;
        int MethodIndex;
        MappedView.MapPtr SEHSection;

        /// <summary>
        /// Bit 0 of the first byte marks the fat header. A tiny header has no max-stack field, so 8
        /// is returned.
        /// </summary>
        public int MaxStack { get { return (Base[0] & 1) != 0 ? (short)(Base + 2) : 8; } }
        public bool MoreSections { get { return ((Base[0] & 1) != 0 && (Base[0] & 8) != 0); } }
        public bool InitLocals { get { return ((Base[0] & 1) != 0 && (Base[0] & 0x10) != 0); } }
        /// <summary>
        /// Returns the StandAloneSig Token
        /// </summary>
        public int LocalsSig { get { return (Base[0] & 1) != 0 ? (File[TableNames.StandAloneSig].LargeIndexes ? (int)(Base + 8) : (short)(Base + 8)) : 0; } }
        /// <summary>
        /// Returns a LocalsVarSig object containing the signature of the method's local variables
        /// </summary>
        public LocalsVarSig LocalsSignature
        {
            get
            {
                int ls = LocalsSig;
                // Zero means there is no locals signature, which is always the case for a tiny
                // header.
                if (ls == 0) return null;
                StandAloneSigTableCursor sc = File[TableNames.StandAloneSig].GetCursor() as StandAloneSigTableCursor;
                sc.Goto(ls);
                return new LocalsVarSig(File, File.Blob[sc.Signature]);
            }
        }

        public ILCursor ILInstructions { get { return MapPtrILCursor.CreateILCursor(MethodIndex, Body, File); } }
        /// <summary>
        /// Null for a tiny header, which has no extra sections.
        /// </summary>
        public SEHTableCursor SEHTableCursor { get { return ((Base[0] & 1) != 0 ? new SEHTableCursor(SEHSection) : null); } }

        internal MethodBody(int idx, MappedView.MapPtr b, CLIFile f)
        {
            MethodIndex = idx;
            File = f;
            if ((b[0] & 1) != 0)
            {
                // The top four bits of the fat header's 16-bit flags word give its size in 4-byte
                // units, so 3 means 12 bytes. The IL size is the 4-byte value at offset 4.
                Base = new MappedView.MapPtr(b, (((short)b >> 12) & 0xf) * 4);
                Body = new MappedView.MapPtr(b + ((((short)b >> 12) & 0xf) * 4), (int)(b + 4));
            }
            else
            {
                Base = new MappedView.MapPtr(b, 1);
                // A tiny header is one byte whose upper six bits hold the IL size.
                Body = new MappedView.MapPtr(b + 1, b[0] >> 2);
            }
            if ((Base[0] & 1) != 0 && (Base[0] & 8) != 0)
            {
                long l = Base.Length + Body.Length;
                int p = 0;
                // Extra sections start on a 4-byte boundary after the header and the IL: 12 header
                // bytes plus 10 IL bytes give 22, which is padded by 2 to 24.
                if ((l % 4) != 0) p = 4 - (int)(l % 4);
                SEHSection = b + (p + (int)Body.Length + (int)Base.Length);
            }
        }
    }


    /// <summary>
    /// An IL target that can be resolved in a two-pass assembler/dis-assembler
    /// </summary>
    public class Target : IComparable
    {
        public long Position;
        /// <summary>
        /// Creates a Target, positioned at the specified Location
        /// </summary>
        public Target(long p) { Position = p; }
        /// <summary>
        /// Comparison function
        /// </summary>
        public int CompareTo(object o)
        {
            Target t = o as Target;
            if (t == null) throw new ArgumentException("Wrong type in comparison");
            // Orders targets by position.
            return (int)(this.Position - t.Position);
        }

        public override string ToString()
        {
            // For example, Position 0x1A formats as IL_001A.
            return String.Format("IL_{0:X4}",Position);
        }
    }
}
