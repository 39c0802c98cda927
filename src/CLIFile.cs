/*
 * Parses a PE file far enough to reach its CLI metadata. It finds the CLI header through the data
 * directories, walks the stream headers of the metadata root, sizes the heaps and tables, and
 * computes each table's start and column offsets. Tables, heaps and cursors then read through that
 * layout. Rva maps the relative addresses held in the headers and in MethodDef rows to positions
 * in the file. All parsing happens in the constructor, so the tables and heaps are set up once it
 * returns.
 */
using System;
using System.Reflection;

namespace CLIFileRW
{
    using BT = MappedView.MapPtr;

    /// <summary>
    /// The metadata tables, numbered as tokens carry them (ECMA-335 II.22)
    /// </summary>
    public enum TableNames
    {
        /// <summary>
        /// Each value's number is the table's number in a token's top byte and its bit in the #~
        /// stream's Valid mask, so the order cannot change.
        /// </summary>
        Module, TypeRef, TypeDef, FieldPtr, Field, MethodPtr, MethodDef, ParamPtr, Param, InterfaceImpl,
        MemberRef, Constant, CustomAttribute, FieldMarshal, DeclSecurity, ClassLayout, FieldLayout, StandAloneSig,
        EventMap, EventPtr, Event, PropertyMap, PropertyPtr, Property, MethodSemantics, MethodImpl, ModuleRef,
        TypeSpec, ImplMap, FieldRVA, EncLog, EncMap, Assembly, AssemblyProcessor, AssemblyOS, AssemblyRef,
        AssemblyRefProcessor, AssemblyRefOS, File, ExportedType, ManifestResource, NestedClass, GenericParam,
        MethodSpec, GenericParamConstraint
    }

    /// <summary>
    /// The tags of a TypeDefOrRef coded index
    /// </summary>
    public enum TypeDefOrRefTag
    {
        /// <summary>
        /// In declaration order, so each value equals the 2-bit tag the coded index stores.
        /// </summary>
        TypeDef, TypeRef, TypeSpec
    }

    /// <summary>
    /// An assembly file read as ECMA-335 lays it out: its metadata tables and heaps
    /// </summary>
    public class CLIFile
    {
        string path;
        BT image;
        BT sections;
        int sectionCount;
        /// <summary>
        /// There is one slot per bit of the 64-bit Valid mask, and tables absent from the file get
        /// zero rows.
        /// </summary>
        MetadataTable[] tables = new MetadataTable[64];
        Assembly assembly;

        public BlobHeap Blob;
        public StringsHeap Strings;
        public UserStringsHeap UserStrings;

        /// <summary>
        /// Opens the assembly file at the specified path
        /// </summary>
        public CLIFile(string path)
        {
            this.path = path;
            image = new MappedView(path).Begin;
            // The 4-byte offset stored at 0x3C leads to the PE signature.
            BT pe = image + (int)(image + 0x3C);
            if ((int)pe != 0x4550)
                throw new BadImageFormatException("No PE signature");
            // The COFF header follows the 4-byte signature: the section count is at +6, the
            // optional header's size at +20, and the optional header starts at +24. The section
            // table follows the optional header.
            sectionCount = (short)(pe + 6);
            BT opt = pe + 24;
            sections = opt + (short)(pe + 20);
            // The data directories start 112 bytes into a PE32+ optional header (magic 0x20B) and
            // 96 bytes into a PE32 one. Entry 14 of 8 bytes each is the CLI header, whose metadata
            // RVA is at +8.
            BT dirs = opt + ((short)opt == 0x20B ? 112 : 96);
            BT cli = Rva((int)(dirs + 14 * 8));
            BT md = Rva((int)(cli + 8));
            if ((int)md != 0x424A5342)
                throw new BadImageFormatException("No metadata root");
            // The version string's length is at +12 and the string starts at +16. After it come
            // two flag bytes and the 2-byte stream count, then the stream headers.
            BT s = md + 16 + (int)(md + 12);
            int streams = (short)(s + 2);
            BT ts = s, strings = s, us = s, blob = s;
            s += 4;
            for (int i = 0; i < streams; i++)
            {
                // Each stream header holds the stream's offset from the metadata root, its size,
                // and its name.
                BT at = new BT(md + (int)s, (int)(s + 4));
                string name = (MappedView.UTFRawString)(s + 8);
                if (name == "#~") ts = at;
                else if (name == "#Strings") strings = at;
                else if (name == "#US") us = at;
                else if (name == "#Blob") blob = at;
                // The name plus its 0 byte is padded to a multiple of 4: "#~" takes 4 bytes,
                // "#Strings" takes 12.
                s += 8 + ((name.Length + 4) & ~3);
            }
            // Byte 6 of the #~ header holds the heap size flags: bit 0 widens #Strings indexes to
            // 4 bytes, bit 1 the GUID ones, and bit 2 the #Blob ones.
            int heapSizes = ts[6];
            Strings = new StringsHeap(strings, (heapSizes & 1) != 0);
            Blob = new BlobHeap(blob, (heapSizes & 4) != 0);
            UserStrings = new UserStringsHeap(us);
            int g = (heapSizes & 2) != 0 ? 4 : 2;
            int[] rows = new int[64];
            // Row counts start at +24, one 4-byte count per table whose bit is set in the Valid
            // mask (low 32 tables at +8, high 32 at +12), in table order. After the loop, r points
            // at the first table's rows.
            BT r = ts + 24;
            for (int i = 0; i < 64; i++)
            {
                if (((i < 32 ? (int)(ts + 8) : (int)(ts + 12)) >> (i & 31) & 1) != 0)
                {
                    rows[i] = (int)r;
                    r += 4;
                }
            }
            // Every table must exist with its row count before the layouts are built, because
            // Index and Coded read those counts.
            for (int i = 0; i < 64; i++)
                tables[i] = new MetadataTable(this, (TableNames)i, rows[i]);
            int st = Strings.IndexSize, bl = Blob.IndexSize;
            int tdor = Coded(2, TableNames.TypeDef, TableNames.TypeRef, TableNames.TypeSpec);
            // These are the column widths of the tables Module through StandAloneSig, in table
            // order; the tables after these get no offsets. For MethodDef with 2-byte indexes, the
            // widths 4, 2, 2, 2, 2, 2 give offsets 0, 4, 6, 8, 10, 12 and a 14-byte row.
            int[][] layouts =
            {
                new[] { 2, st, g, g, g },
                new[] { Coded(2, TableNames.Module, TableNames.ModuleRef, TableNames.AssemblyRef, TableNames.TypeRef), st, st },
                new[] { 4, st, st, tdor, Index(TableNames.Field), Index(TableNames.MethodDef) },
                new[] { Index(TableNames.Field) },
                new[] { 2, st, bl },
                new[] { Index(TableNames.MethodDef) },
                new[] { 4, 2, 2, st, bl, Index(TableNames.Param) },
                new[] { Index(TableNames.Param) },
                new[] { 2, 2, st },
                new[] { Index(TableNames.TypeDef), tdor },
                new[] { Coded(3, TableNames.TypeDef, TableNames.TypeRef, TableNames.ModuleRef, TableNames.MethodDef, TableNames.TypeSpec), st, bl },
                new[] { 2, Coded(2, TableNames.Field, TableNames.Param, TableNames.Property), bl },
                new[] { Coded(5, TableNames.MethodDef, TableNames.Field, TableNames.TypeRef, TableNames.TypeDef, TableNames.Param,
                    TableNames.InterfaceImpl, TableNames.MemberRef, TableNames.Module, TableNames.DeclSecurity, TableNames.Property,
                    TableNames.Event, TableNames.StandAloneSig, TableNames.ModuleRef, TableNames.TypeSpec, TableNames.Assembly,
                    TableNames.AssemblyRef, TableNames.File, TableNames.ExportedType, TableNames.ManifestResource,
                    TableNames.GenericParam, TableNames.GenericParamConstraint, TableNames.MethodSpec),
                    Coded(3, TableNames.MethodDef, TableNames.MemberRef), bl },
                new[] { Coded(1, TableNames.Field, TableNames.Param), bl },
                new[] { 2, Coded(2, TableNames.TypeDef, TableNames.MethodDef, TableNames.Assembly), bl },
                new[] { 2, 4, Index(TableNames.TypeDef) },
                new[] { 4, Index(TableNames.Field) },
                new[] { bl },
            };
            // Tables lie back to back in number order, so each one starts where the previous one
            // ended, and an empty table takes no bytes.
            for (int i = 0; i < layouts.Length; i++)
            {
                MetadataTable t = tables[i];
                t.Base = r;
                t.Offsets = new int[layouts[i].Length + 1];
                for (int c = 0; c < layouts[i].Length; c++)
                    t.Offsets[c + 1] = t.Offsets[c] + layouts[i][c];
                r += t.Rows * t.Offsets[layouts[i].Length];
            }
        }

        /// <summary>
        /// The size of an index into the specified table
        /// </summary>
        int Index(TableNames t)
        {
            // A table with more than 65535 rows needs 4-byte indexes.
            return tables[(int)t].LargeIndexes ? 4 : 2;
        }

        /// <summary>
        /// The size of a coded index whose tag takes the specified bits
        /// </summary>
        int Coded(int bits, params TableNames[] ts)
        {
            // The tag takes bits from a 2-byte index, so the index widens to 4 bytes once any
            // target table has 2^(16 - bits) rows: with 2 tag bits, that is 16384 rows.
            foreach (TableNames t in ts)
                if (tables[(int)t].Rows >= (1 << (16 - bits))) return 4;
            return 2;
        }

        /// <summary>
        /// The position of an RVA in the file, running to the end of its section's data
        /// </summary>
        internal BT Rva(int rva)
        {
            // Section headers are 40 bytes: virtual size at +8, virtual address at +12, raw size
            // at +16, raw data pointer at +20. An RVA matches a section when it falls below the
            // larger of the two sizes, and the result's length is the raw bytes left from it.
            for (int i = 0; i < sectionCount; i++)
            {
                BT s = sections + i * 40;
                int va = (int)(s + 12), size = (int)(s + 16);
                if (rva >= va && rva < va + Math.Max(size, (int)(s + 8)))
                    return new BT(image + ((int)(s + 20) + rva - va), size - (rva - va));
            }
            throw new BadImageFormatException("RVA outside every section");
        }

        /// <summary>
        /// Returns the specified metadata table
        /// </summary>
        public MetadataTable this[TableNames t] { get { return tables[(int)t]; } }

        /// <summary>
        /// The same file through reflection, loaded on first use
        /// </summary>
        public Assembly Assembly
        {
            get
            {
                // The assembly is loaded once and kept; the Field and MemberRef cursors resolve
                // their tokens through it.
                if (assembly == null) assembly = Assembly.LoadFrom(path);
                return assembly;
            }
        }
    }
}
