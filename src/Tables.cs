using System;
using System.Reflection;

namespace CLIFileRW
{
    using BT = MappedView.MapPtr;

    /// <summary>
    /// One metadata table of a CLIFile
    /// </summary>
    public class MetadataTable
    {
        internal CLIFile File;
        internal TableNames Name;
        internal BT Base;
        /// <summary>
        /// The offset of each column in a row, then the row size; null for the tables after StandAloneSig
        /// </summary>
        internal int[] Offsets;
        public readonly int Rows;

        internal MetadataTable(CLIFile f, TableNames n, int rows)
        {
            File = f; Name = n; Rows = rows;
        }

        /// <summary>
        /// True where an index into this table takes 4 bytes
        /// </summary>
        public bool LargeIndexes { get { return Rows > 0xFFFF; } }

        /// <summary>
        /// Returns a cursor of this table's own type, or null where the library has none for it
        /// </summary>
        public TableCursor GetCursor()
        {
            switch (Name)
            {
                case TableNames.Field: return new FieldTableCursor(this);
                case TableNames.MethodDef: return new MethodDefTableCursor(this);
                case TableNames.MemberRef: return new MemberRefTableCursor(this);
                case TableNames.StandAloneSig: return new StandAloneSigTableCursor(this);
                default: return null;
            }
        }
    }

    /// <summary>
    /// A row of a metadata table
    /// </summary>
    public class TableCursor
    {
        internal MetadataTable Table;
        internal BT Ptr;
        internal int Row;

        internal TableCursor(MetadataTable t)
        {
            Table = t;
        }

        /// <summary>
        /// Moves to the specified row, 1-based as in tokens
        /// </summary>
        public void Goto(int row)
        {
            Row = row;
            Ptr = Table.Base + (row - 1) * Table.Offsets[Table.Offsets.Length - 1];
        }

        /// <summary>
        /// Reads a column of the current row
        /// </summary>
        internal int Column(int c)
        {
            BT p = Ptr + Table.Offsets[c];
            return Table.Offsets[c + 1] - Table.Offsets[c] == 4 ? (int)p : (short)p & 0xFFFF;
        }
    }

    /// <summary>
    /// Cursor on the Field table
    /// </summary>
    public class FieldTableCursor : TableCursor
    {
        internal FieldTableCursor(MetadataTable t) : base(t) { }

        /// <summary>
        /// The field's signature, an index into the blob heap
        /// </summary>
        public int Signature { get { return Column(2); } }

        /// <summary>
        /// Returns the field of this row through reflection
        /// </summary>
        public FieldInfo GetReflectionField()
        {
            return Table.File.Assembly.ManifestModule.ResolveField(0x04000000 | Row);
        }
    }

    /// <summary>
    /// Cursor on the MemberRef table
    /// </summary>
    public class MemberRefTableCursor : TableCursor
    {
        internal MemberRefTableCursor(MetadataTable t) : base(t) { }

        /// <summary>
        /// The member's signature, an index into the blob heap
        /// </summary>
        public int Signature { get { return Column(2); } }

        /// <summary>
        /// Returns the field that this row names, through reflection
        /// </summary>
        public FieldInfo GetReflectionField()
        {
            return Table.File.Assembly.ManifestModule.ResolveField(0x0A000000 | Row);
        }
    }

    /// <summary>
    /// Cursor on the StandAloneSig table
    /// </summary>
    public class StandAloneSigTableCursor : TableCursor
    {
        internal StandAloneSigTableCursor(MetadataTable t) : base(t) { }

        /// <summary>
        /// The signature, an index into the blob heap
        /// </summary>
        public int Signature { get { return Column(0); } }
    }

    /// <summary>
    /// Cursor on the MethodDef table
    /// </summary>
    public class MethodDefTableCursor : TableCursor
    {
        internal MethodDefTableCursor(MetadataTable t) : base(t) { }

        /// <summary>
        /// The method's name
        /// </summary>
        public string Name { get { return Table.File.Strings.Access(Ptr + Table.Offsets[3]); } }

        /// <summary>
        /// The method's body, or null where its RVA is 0
        /// </summary>
        public MethodBody MethodBody
        {
            get
            {
                int rva = Column(0);
                return rva == 0 ? null : new MethodBody(Row, Table.File.Rva(rva), Table.File);
            }
        }
    }
}
