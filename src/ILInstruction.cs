/*
 * Holds one decoded CIL instruction (opcode, operand in an overlapping union and switch offsets)
 * and emits it again through an ILGenerator, plus helpers for reading signature integers and type
 * tokens. Parameter.Read reads operands from a cursor, and Normalize can fold short and macro
 * opcodes into their long forms. WriteInstruction turns raw byte offsets into labels taken from
 * the instruction's cursor, so a branch and its target meet on the same label. Member operands are
 * resolved through the manifest module of the file's loaded assembly, and field tokens go through
 * FieldDesc first.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace CLIFileRW
{
    using BT = MappedView.MapPtr;

    /// <summary>
    /// Primitive for assembling and disassembling CIL instructions
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{op}")]
    public struct ILInstruction
    {
        /// <summary>
        /// Cursor the instruction was read from; it supplies the position, the owning file and the
        /// label for each byte offset.
        /// </summary>
        internal ILCursor cur;
        public OpCode op;
        public Parameter par;
        /// <summary>
        /// Raw switch target offsets, one per case, each relative to the end of the whole switch
        /// instruction; used only for InlineSwitch.
        /// </summary>
        public int[] sw;
        /// <summary>
        /// Returns the Normalized form of a given instruction
        /// </summary>
        internal static void Normalize(ref OpCode op, ref Parameter v)
        {
            // Two-byte opcodes have a negative Value (first byte 0xFE), so they map to 0x100 plus
            // their second byte. For example, a Value whose low byte is 0x0E maps to 0x10E, which
            // keeps all opcodes in one switch. Folded cases leave their operand in iv, so later
            // code reads a single int.
            switch ((OPCODES)(op.Value < 0 ? 0x100 + (op.Value & 0xff) : op.Value))
            {
                case OPCODES.Ldc_I4_M1:
                    v.iv = -1;
                    op = OpCodes.Ldc_I4; break;
                case OPCODES.Ldc_I4_0:
                    v.iv = 0;
                    op = OpCodes.Ldc_I4; break;
                case OPCODES.Ldc_I4_1:
                    v.iv = 1;
                    op = OpCodes.Ldc_I4; break;
                case OPCODES.Ldc_I4_2:
                    v.iv = 2;
                    op = OpCodes.Ldc_I4; break;
                case OPCODES.Ldc_I4_3:
                    v.iv = 3;
                    op = OpCodes.Ldc_I4; break;
                case OPCODES.Ldc_I4_4:
                    v.iv = 4;
                    op = OpCodes.Ldc_I4; break;
                case OPCODES.Ldc_I4_5:
                    v.iv = 5;
                    op = OpCodes.Ldc_I4; break;
                case OPCODES.Ldc_I4_6:
                    v.iv = 6;
                    op = OpCodes.Ldc_I4; break;
                case OPCODES.Ldc_I4_7:
                    v.iv = 7;
                    op = OpCodes.Ldc_I4; break;
                case OPCODES.Ldc_I4_8:
                    v.iv = 8;
                    op = OpCodes.Ldc_I4; break;
                case OPCODES.Ldc_I4_S:
                    // Sign-extends the one-byte operand, so a byte 0xFF becomes -1.
                    v.iv = v.sbv;
                    op = OpCodes.Ldc_I4; break;
                case OPCODES.Ldc_I4:
                    break; // NOP

                case OPCODES.Stloc_0:
                    v.iv = 0;
                    op = OpCodes.Stloc; break;
                case OPCODES.Stloc_1:
                    v.iv = 1;
                    op = OpCodes.Stloc; break;
                case OPCODES.Stloc_2:
                    v.iv = 2;
                    op = OpCodes.Stloc; break;
                case OPCODES.Stloc_3:
                    v.iv = 3;
                    op = OpCodes.Stloc; break;
                case OPCODES.Stloc_S:
                    v.iv = v.sv;
                    op = OpCodes.Stloc; break;
                case OPCODES.Stloc:
                    break;

                case OPCODES.Ldarg_0:
                    v.iv = 0;
                    op = OpCodes.Ldarg; break;
                case OPCODES.Ldarg_1:
                    v.iv = 1;
                    op = OpCodes.Ldarg; break;
                case OPCODES.Ldarg_2:
                    v.iv = 2;
                    op = OpCodes.Ldarg; break;
                case OPCODES.Ldarg_3:
                    v.iv = 3;
                    op = OpCodes.Ldarg; break;
                case OPCODES.Ldarg_S:
                    v.iv = v.sv;
                    op = OpCodes.Ldarg; break;
                case OPCODES.Ldarg:
                    break;

                case OPCODES.Ldarga_S:
                    v.iv = v.sv;
                    op = OpCodes.Ldarga; break;
                case OPCODES.Ldarga:
                    break;

                case OPCODES.Ldloc_0:
                    v.iv = 0;
                    op = OpCodes.Ldloc; break;
                case OPCODES.Ldloc_1:
                    v.iv = 1;
                    op = OpCodes.Ldloc; break;
                case OPCODES.Ldloc_2:
                    v.iv = 2;
                    op = OpCodes.Ldloc; break;
                case OPCODES.Ldloc_3:
                    v.iv = 3;
                    op = OpCodes.Ldloc; break;
                case OPCODES.Ldloc_S:
                    // The short form's local index is unsigned, so bv is used rather than sbv; the
                    // long form's two-byte index sits in sv.
                    v.iv = v.bv;
                    op = OpCodes.Ldloc; break;
                case OPCODES.Ldloc:
                    v.iv = v.sv;
                    break;

                case OPCODES.Ldloca_S:
                    v.iv = v.bv;
                    op = OpCodes.Ldloca; break;
                case OPCODES.Ldloca:
                    v.iv = v.sv;
                    break;

                // Short branch offsets count from the end of a 2-byte instruction and long ones
                // from the end of a 5-byte one, hence the minus 3. Br.s +10 at 0x20 ends at 0x22
                // and targets 0x2C; br with 7 at 0x20 ends at 0x25 and also reaches 0x2C.
                case OPCODES.Bge_S:
                    v.iv = v.sbv - 3;
                    op = OpCodes.Bge; break;
                case OPCODES.Bge_Un_S:
                    v.iv = v.sbv - 3;
                    op = OpCodes.Bge_Un; break;
                case OPCODES.Bge:
                case OPCODES.Bge_Un:
                    break;
                case OPCODES.Bgt_S:
                    v.iv = v.sbv - 3;
                    op = OpCodes.Bgt; break;
                case OPCODES.Bgt_Un_S:
                    v.iv = v.sbv - 3;
                    op = OpCodes.Bgt_Un; break;
                case OPCODES.Bgt:
                case OPCODES.Bgt_Un:
                    break;

                case OPCODES.Ble_S:
                    v.iv = v.sbv - 3;
                    op = OpCodes.Ble; break;
                case OPCODES.Ble_Un_S:
                    v.iv = v.sbv - 3;
                    op = OpCodes.Ble_Un; break;
                case OPCODES.Ble:
                case OPCODES.Ble_Un:
                    break;

                case OPCODES.Blt_S:
                    v.iv = v.sbv - 3;
                    op = OpCodes.Blt; break;
                case OPCODES.Blt_Un_S:
                    v.iv = v.sbv - 3;
                    op = OpCodes.Blt_Un; break;
                case OPCODES.Blt:
                case OPCODES.Blt_Un:
                    break;

                case OPCODES.Bne_Un_S:
                    v.iv = v.sbv - 3;
                    op = OpCodes.Bne_Un; break;
                case OPCODES.Bne_Un:
                    break;
                case OPCODES.Beq_S:
                    v.iv = v.sbv - 3;
                    op = OpCodes.Beq; break;
                case OPCODES.Beq:
                    break;

                case OPCODES.Brtrue_S:
                    v.iv = v.sbv - 3;
                    op = OpCodes.Brtrue; break;
                case OPCODES.Brtrue:
                    break;
                case OPCODES.Brfalse_S:
                    v.iv = v.sbv - 3;
                    op = OpCodes.Brfalse; break;
                case OPCODES.Brfalse:
                    break;

                case OPCODES.Br_S:
                    v.iv = v.sbv - 3;
                    op = OpCodes.Br; break;
                case OPCODES.Br:
                    break; // NOP
                // Opcodes with no short or macro form pass through unchanged.
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns the normalized form of the specified instruction
        /// </summary>
        public static ILInstruction Normalize(ILInstruction il)
        {
            // il is a copy, so the caller's instruction is left as it was and the normalized copy
            // is returned.
            Normalize(ref il.op, ref il.par);
            return il;
        }

        /// <summary>
        /// Our internal representation of IL parameters
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
        public struct Parameter
        {
            /// <summary>
            /// All fields share offset 0, so only the one that matches the operand type holds a
            /// meaningful value. Writing a narrower field changes only its own bytes and leaves the
            /// rest of the storage as it was.
            /// </summary>
            [System.Runtime.InteropServices.FieldOffset(0)] public byte bv;
            [System.Runtime.InteropServices.FieldOffset(0)] public sbyte sbv;
            [System.Runtime.InteropServices.FieldOffset(0)] public short sv;
            [System.Runtime.InteropServices.FieldOffset(0)] public int iv;
            [System.Runtime.InteropServices.FieldOffset(0)] public float fv;
            [System.Runtime.InteropServices.FieldOffset(0)] public long lv;
            [System.Runtime.InteropServices.FieldOffset(0)] public double dv;

            /// <summary>
            /// Reads the parameter to the specified position in the given instruction cursor
            /// </summary>
            internal void Read(OpCode op, ILCursor.ILStoreCursor cur)
            {
                // Reads the operand at the width its operand type implies and advances the cursor
                // past it. For InlineSwitch only the 4-byte case count is read here; InlineNone
                // and InlinePhi consume nothing.
                switch (op.OperandType)
                {
                    case OperandType.InlineBrTarget:
                    case OperandType.InlineField:
                    case OperandType.InlineI:
                    case OperandType.InlineMethod:
                    case OperandType.InlineSig:
                    case OperandType.InlineString:
                    case OperandType.InlineSwitch:
                    case OperandType.InlineTok:
                    case OperandType.InlineType:
                        iv = cur.ToInt32(); cur.Advance(4);
                        break;
                    case OperandType.InlineI8:
                        lv = cur.ToInt64(); cur.Advance(8); break;
                    case OperandType.InlineR:
                        dv = cur.ToDouble(); cur.Advance(8); break;
                    case OperandType.InlineNone:
                        break;
                    case OperandType.InlinePhi:
                        break;
                    case OperandType.InlineVar:
                        sv = cur.ToShort(); cur.Advance(2); break;
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar:
                        bv = cur.ToByte(); cur.Advance(1); break;
                    case OperandType.ShortInlineR:
                        fv = cur.ToFloat(); cur.Advance(4); break;
                }
            }
        }

        /// <summary>
        /// Writes the current CIL instruction to the specified <see cref="ILGenerator"/>.
        /// </summary>
        public void WriteInstruction(ILGenerator ilg)
        {
            // The label at this instruction's own offset is marked first, so any branch or switch
            // aimed here meets it.
            ilg.MarkLabel(cur.LabelAt(ilg, cur.Position));
            // op.Size is the length of the opcode only, so end is where the operand starts.
            long end = cur.Position + op.Size;
            switch (op.OperandType)
            {
                case OperandType.InlineBrTarget:
                    // Offsets count from the end of the operand: a 4-byte offset of 8 after a
                    // 1-byte opcode at 0x10 targets 0x10+1+4+8 = 0x1D.
                    ilg.Emit(op, cur.LabelAt(ilg, end + 4 + par.iv)); break;
                case OperandType.ShortInlineBrTarget:
                    ilg.Emit(op, cur.LabelAt(ilg, end + 1 + par.sbv)); break;
                case OperandType.InlineSwitch:
                    // Switch offsets count from the end of the whole instruction, past the 4-byte
                    // count and four bytes per target. A three-way switch at 0x10 with sw[0] = 6
                    // ends at 0x10+1+4+12 = 0x21, so its first target is 0x27.
                    Label[] ls = new Label[sw.Length];
                    for (int i = 0; i < sw.Length; i++)
                        ls[i] = cur.LabelAt(ilg, end + 4 + 4 * sw.Length + sw[i]);
                    ilg.Emit(op, ls); break;
                case OperandType.InlineField:
                case OperandType.InlineTok:
                    // Field operands go through FieldDesc so that member references to fields
                    // resolve by that path; other tokens, such as a type under ldtoken, fall back
                    // to ResolveMember.
                    FieldDesc fd = Field;
                    Emit(ilg, fd != null ? fd.GetReflectionField() : cur.File.Assembly.ManifestModule.ResolveMember(par.iv)); break;
                case OperandType.InlineMethod:
                case OperandType.InlineType:
                    Emit(ilg, cur.File.Assembly.ManifestModule.ResolveMember(par.iv)); break;
                case OperandType.InlineString:
                    // Only the low 24 bits of the token are used, as the offset into the user
                    // strings heap.
                    ilg.Emit(op, cur.File.UserStrings[par.iv & 0x00ffffff]); break;
                case OperandType.InlineI:
                case OperandType.InlineSig:
                    ilg.Emit(op, par.iv); break;
                case OperandType.InlineI8:
                    ilg.Emit(op, par.lv); break;
                case OperandType.InlineR:
                    ilg.Emit(op, par.dv); break;
                case OperandType.ShortInlineR:
                    ilg.Emit(op, par.fv); break;
                case OperandType.InlineVar:
                    // InlineVar operands are two bytes wide and the short inline operands one
                    // byte, matching what Read stored.
                    ilg.Emit(op, par.sv); break;
                case OperandType.ShortInlineI:
                case OperandType.ShortInlineVar:
                    ilg.Emit(op, par.bv); break;
                default:
                    // Operand types without a case, InlineNone among them, are emitted with no
                    // operand.
                    ilg.Emit(op); break;
            }
        }

        /// <summary>
        /// Emits the instruction with the reflection object that its operand names
        /// </summary>
        void Emit(ILGenerator ilg, MemberInfo m)
        {
            // Picks the ILGenerator.Emit overload by the member's runtime kind. A member that is
            // none of type, field or constructor is cast to MethodInfo, and that cast throws
            // InvalidCastException if it is not one.
            if (m is Type) ilg.Emit(op, (Type)m);
            else if (m is FieldInfo) ilg.Emit(op, (FieldInfo)m);
            else if (m is ConstructorInfo) ilg.Emit(op, (ConstructorInfo)m);
            else ilg.Emit(op, (MethodInfo)m);
        }

        /// <summary>
        /// The field that the operand names, or null where the operand is no field
        /// </summary>
        public FieldDesc Field
        {
            get
            {
                // A field operand counts only when its token really names a field, so ldtoken on a
                // type or method gives null.
                if ((op.OperandType == OperandType.InlineField || op.OperandType == OperandType.InlineTok) && FieldDesc.IsFieldFToken(cur.File, par.iv))
                    return new FieldDesc(cur.File, par.iv);
                return null;
            }
        }
    }

    /// <summary>
    /// Parser class for a sub-set of signatures
    /// </summary>
    public class SignatureUtil
    {

        /// <summary>
        /// Reads a compressed integer
        /// </summary>
        internal static int ReadCompressedInt(BT p, out int sz)
        {
            // Decodes the compressed unsigned form: a clear top bit means one byte, bits 10 mean
            // two bytes, and anything else means four bytes, with the marker bits masked off; 0xFF
            // is a special case that returns -1. Example: 0x81 0x02 gives (0x01<<8)|0x02 = 258
            // with sz 2.
            if (p[0] == 0xff) { sz = 1; return -1; }
            if ((p[0] & 0x80) == 0) { sz = 1; return p[0]; }
            if ((p[0] & 0x40) == 0) { sz = 2; return ((p[0] & 0x7F) << 8) | p[1]; }
            sz = 4; return ((p[0] & 0x3F) << 24) | (p[1] << 16) | (p[2] << 8) | p[3];
        }

        /// <summary>
        /// Returns the value of a compressed integer from a signature
        /// </summary>
        internal static int ReadCompressedInt(ref BT p)
        {
            int sz;
            // Decodes and then moves p past the encoded bytes, so repeated calls walk through a
            // signature.
            int r = ReadCompressedInt(p, out sz);
            p = p + sz;
            return r;
        }

        /// <summary>
        /// Returns the type corresponding to a TypeDefOrRef coded encoding
        /// </summary>
        internal static Type FindType(int typedeforref,CLIFile f)
        {
            // The low two bits are the table tag and the rest is the row: coded 0x0D splits into
            // tag 1 and row 3. The chosen table byte is then or-ed onto the row to form a full
            // metadata token.
            TypeDefOrRefTag t = (TypeDefOrRefTag)(typedeforref & 3);
            int idx = typedeforref >> 2;
            switch (t)
            {
                case TypeDefOrRefTag.TypeDef:
                    return f.Assembly.ManifestModule.ResolveType(0x02000000 | idx);
                case TypeDefOrRefTag.TypeRef:
                    return f.Assembly.ManifestModule.ResolveType(0x01000000 | idx);
                case TypeDefOrRefTag.TypeSpec:
                    return f.Assembly.ManifestModule.ResolveType(0x1b000000 | idx);
                // A tag that matches none of the three cases throws.
                default: throw new Exception("Internal error in type def or ref!");
            }
        }
    }
}
