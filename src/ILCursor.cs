using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace CLIFileRW
{
    using BT = MappedView.MapPtr;

    /// <summary>
    /// Walks the CIL of a method body one instruction at a time
    /// </summary>
    public class ILCursor
    {
        /// <summary>
        /// A position in the IL bytes
        /// </summary>
        public class ILStoreCursor
        {
            internal BT p;

            internal ILStoreCursor(BT b) { p = b; }

            public byte ToByte() { return p[0]; }
            public short ToShort() { return (short)p; }
            public int ToInt32() { return (int)p; }
            public long ToInt64() { return (uint)(int)p | ((long)(int)(p + 4) << 32); }
            public float ToFloat() { return BitConverter.Int32BitsToSingle((int)p); }
            public double ToDouble() { return BitConverter.Int64BitsToDouble(ToInt64()); }
            public void Advance(int n) { p += n; }
        }

        static OpCode?[] oneByte = new OpCode?[256], twoByte = new OpCode?[256];

        static ILCursor()
        {
            foreach (FieldInfo fi in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                OpCode o = (OpCode)fi.GetValue(null);
                (o.Size == 1 ? oneByte : twoByte)[o.Value & 0xFF] = o;
            }
        }

        internal CLIFile File;
        BT body;
        ILStoreCursor store;
        ILInstruction instr;
        long position;
        ILGenerator gen;
        Dictionary<long, Label> labels;

        internal ILCursor(BT b, CLIFile f)
        {
            body = b; File = f;
            store = new ILStoreCursor(b);
        }

        /// <summary>
        /// Moves to the next instruction; false at the end of the body
        /// </summary>
        public bool Next()
        {
            position = body.Length - store.p.Length;
            if (store.p.Length <= 0) return false;
            int b = store.ToByte();
            store.Advance(1);
            if (b == 0xFE)
            {
                b = 0x100 | store.ToByte();
                store.Advance(1);
            }
            OpCode? op = (b > 0xFF ? twoByte : oneByte)[b & 0xFF];
            if (op == null)
                throw new BadImageFormatException(String.Format("Unknown opcode 0x{0:X} at IL_{1:X4}", b, position));
            instr = new ILInstruction();
            instr.cur = this;
            instr.op = op.Value;
            instr.par.Read(instr.op, store);
            if (instr.op.OperandType == OperandType.InlineSwitch)
            {
                instr.sw = new int[instr.par.iv];
                for (int i = 0; i < instr.sw.Length; i++)
                {
                    instr.sw[i] = store.ToInt32();
                    store.Advance(4);
                }
            }
            return true;
        }

        /// <summary>
        /// The current instruction
        /// </summary>
        public ILInstruction Instr { get { return instr; } }

        /// <summary>
        /// The offset of the current instruction in the body
        /// </summary>
        public long Position { get { return position; } }

        /// <summary>
        /// The label of the specified generator for a body offset, defined on first use
        /// </summary>
        internal Label LabelAt(ILGenerator ilg, long pos)
        {
            if (ilg != gen)
            {
                gen = ilg;
                labels = new Dictionary<long, Label>();
            }
            Label l;
            if (!labels.TryGetValue(pos, out l))
            {
                l = ilg.DefineLabel();
                labels[pos] = l;
            }
            return l;
        }
    }

    /// <summary>
    /// The ILCursor over a method body held in a MappedView
    /// </summary>
    public class MapPtrILCursor : ILCursor
    {
        MapPtrILCursor(BT body, CLIFile file) : base(body, file) { }

        /// <summary>
        /// The cursor over a method's body; the method's index is not needed to walk it
        /// </summary>
        internal static ILCursor CreateILCursor(int methodIndex, BT body, CLIFile file)
        {
            return new MapPtrILCursor(body, file);
        }
    }

    /// <summary>
    /// The opcodes that Normalize names: a one-byte opcode its byte, a two-byte 0xFE xx one 0x100 + xx
    /// </summary>
    public enum OPCODES
    {
        Ldarg_0 = 0x02, Ldarg_1, Ldarg_2, Ldarg_3, Ldloc_0, Ldloc_1, Ldloc_2, Ldloc_3, Stloc_0, Stloc_1, Stloc_2, Stloc_3,
        Ldarg_S, Ldarga_S, Ldloc_S = 0x11, Ldloca_S, Stloc_S,
        Ldc_I4_M1 = 0x15, Ldc_I4_0, Ldc_I4_1, Ldc_I4_2, Ldc_I4_3, Ldc_I4_4, Ldc_I4_5, Ldc_I4_6, Ldc_I4_7, Ldc_I4_8, Ldc_I4_S, Ldc_I4,
        Br_S = 0x2B, Brfalse_S, Brtrue_S, Beq_S, Bge_S, Bgt_S, Ble_S, Blt_S, Bne_Un_S, Bge_Un_S, Bgt_Un_S, Ble_Un_S, Blt_Un_S,
        Br, Brfalse, Brtrue, Beq, Bge, Bgt, Ble, Blt, Bne_Un, Bge_Un, Bgt_Un, Ble_Un, Blt_Un,
        Ldarg = 0x109, Ldarga, Ldloc = 0x10C, Ldloca, Stloc
    }
}
