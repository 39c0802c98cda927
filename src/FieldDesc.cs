/*
 * Wraps a metadata token that names a field, either directly in the field table or through a
 * member reference, and turns it into a field signature type or a reflection FieldInfo. The
 * token's top byte selects the table and its low 24 bits select the row. Every lookup opens a
 * fresh cursor on that table of the CLIFile, moves it to the row and reads from it, so the object
 * itself holds only the file and the token.
 */
using System;
using System.Reflection;

namespace CLIFileRW
{
    using BT = MappedView.MapPtr;

    /// <summary>
    /// A class for working with field descriptors
    /// </summary>
    public class FieldDesc
    {
        CLIFile file;
        int token;

        /// <summary>
        /// True for any field-table token. For a member reference it is true only when the first
        /// byte of its signature blob carries the field tag, since member references can name other
        /// members too. Tokens of any other table give false.
        /// </summary>
        public static bool IsFieldFToken(CLIFile f, int tk)
        {
            TableNames tn = (TableNames)(tk >> 24);
            if (tn == TableNames.Field) return true;
            if (tn == TableNames.MemberRef)
            {
                MemberRefTableCursor mr = f[TableNames.MemberRef].GetCursor() as MemberRefTableCursor;
                mr.Goto(tk & 0x00ffffff);
                // check signature for FIELD tag
                return (f.Blob[mr.Signature][0] == 6);
            }

            return false;
        }

        internal FieldDesc(CLIFile f,int t)
        {
            file = f;
            token = t;
        }

        /// <summary>
        /// Example: token 0x0A000005 splits into kind byte 0x0A and row 5.
        /// </summary>
        public TableNames Kind { get { return (TableNames)(token >> 24); } }
        public int Row { get { return token & 0x00ffffff; } }

        /// <summary>
        /// Null for a token of any table other than these two.
        /// </summary>
        public CLIType Type
        {
            get
            {
                switch (Kind)
                {
                    case TableNames.Field:
                        FieldTableCursor fc = file[TableNames.Field].GetCursor() as FieldTableCursor;
                        fc.Goto(this.Row);
                        return FieldSig.Read(file, file.Blob[fc.Signature]);
                    case TableNames.MemberRef:
                        MemberRefTableCursor mr = file[TableNames.MemberRef].GetCursor() as MemberRefTableCursor;
                        mr.Goto(this.Row);
                        return FieldSig.Read(file, file.Blob[mr.Signature]);
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Returns a reflection FieldInfo object for the selected field descriptor
        /// </summary>
        public FieldInfo GetReflectionField()
        {
            switch (this.Kind)
            {
                case TableNames.Field:
                    FieldTableCursor fc = file[TableNames.Field].GetCursor() as FieldTableCursor;
                    fc.Goto(this.Row);
                    return fc.GetReflectionField();
                case TableNames.MemberRef:
                    MemberRefTableCursor mr = file[TableNames.MemberRef].GetCursor() as MemberRefTableCursor;
                    mr.Goto(this.Row);
                    return mr.GetReflectionField();
                default:
                    return null;
            }
        }
    }
}
