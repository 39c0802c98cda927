/*
 * Dumps every method body of the assembly named on the command line. Each MethodDef row is visited
 * in token order and rows with no body are skipped. For the rest it prints the header, the local
 * types, each IL instruction with its decoded operand, and each exception clause. Instructions are
 * gathered before printing so that each one's end offset, which branch operands count from, is
 * known when it is printed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using CLIFileRW;

/// <summary>
/// Prints the bodies of an assembly file's methods: header, locals, IL and exception clauses
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.WriteLine("usage: dotnet run --project example -- path/to/file.dll");
            return 1;
        }
        CLIFile f = new CLIFile(args[0]);
        MethodDefTableCursor m = (MethodDefTableCursor)f[TableNames.MethodDef].GetCursor();
        // Rows are 1-based, as in tokens, so the loop runs up to Rows inclusive.
        for (int row = 1; row <= f[TableNames.MethodDef].Rows; row++)
        {
            m.Goto(row);
            MethodBody body = m.MethodBody;
            if (body == null) continue;
            Console.WriteLine("{0}: maxstack {1}, initlocals {2}", m.Name, body.MaxStack, body.InitLocals);
            LocalsVarSig locals = body.LocalsSignature;
            if (locals != null)
                foreach (CLIType t in locals.Locals)
                    Console.WriteLine("  local {0}", Name(t));
            List<long> pos = new List<long>();
            List<ILInstruction> ils = new List<ILInstruction>();
            ILCursor c = body.ILInstructions;
            while (c.Next())
            {
                pos.Add(c.Position);
                ils.Add(c.Instr);
            }
            // Once Next returns false, Position is the body's IL size. So pos holds one more entry
            // than ils, and pos[i + 1] is where instruction i ends.
            pos.Add(c.Position);
            for (int i = 0; i < ils.Count; i++)
                Console.WriteLine("  {0}: {1} {2}", new Target(pos[i]), ils[i].op, Operand(f, ils[i], pos[i + 1]));
            SEHTableCursor s = body.SEHTableCursor;
            // The cursor can be null, so it is checked before Next is called.
            while (s != null && s.Next())
                Console.WriteLine("  {0}: try {1} +{2}, handler {3} +{4}, class token or filter 0x{5:X}", s.Flags,
                    new Target(s.TryOffset), s.TryLength, new Target(s.HandlerOffset), s.HandlerLength, s.ClassTokenOrFilterOffset);
        }
        return 0;
    }

    static string Name(CLIType t)
    {
        Type r = t.GetReflectionType();
        return r == null ? "(built on a generic parameter)" : r.ToString();
    }

    /// <summary>
    /// The operand as text; branch targets count from the end of the instruction
    /// </summary>
    static string Operand(CLIFile f, ILInstruction il, long end)
    {
        switch (il.op.OperandType)
        {
            case OperandType.InlineNone: return "";
            case OperandType.InlineBrTarget: return new Target(end + il.par.iv).ToString();
            // Example: a two-byte br.s at 0x10 ends at 0x12, so an sbv of -5 gives IL_000D.
            case OperandType.ShortInlineBrTarget: return new Target(end + il.par.sbv).ToString();
            // Switch targets count from the end of the whole instruction, jump table included,
            // which pos[i + 1] already is.
            case OperandType.InlineSwitch: return string.Join(", ", il.sw.Select(t => new Target(end + t)));
            case OperandType.InlineI: return il.par.iv.ToString();
            case OperandType.InlineI8: return il.par.lv.ToString();
            case OperandType.InlineR: return il.par.dv.ToString();
            case OperandType.ShortInlineR: return il.par.fv.ToString();
            case OperandType.InlineVar: return il.par.sv.ToString();
            case OperandType.ShortInlineI: return il.par.sbv.ToString();
            case OperandType.ShortInlineVar: return il.par.bv.ToString();
            // The low 24 bits of a string token index the #US heap.
            case OperandType.InlineString: return "\"" + f.UserStrings[il.par.iv & 0xFFFFFF] + "\"";
        }
        // Every other operand is printed as a token, and where it names a field, the field's type
        // is appended.
        FieldDesc fd = il.Field;
        return String.Format("0x{0:X8}{1}", il.par.iv, fd == null ? "" : " : " + Name(fd.Type));
    }
}
