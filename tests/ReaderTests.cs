/*
 * Checks the reader against reflection, using the Samples methods of the test assembly itself. One
 * CLIFile over that assembly is shared by all tests. Method maps a method to its MethodDef row,
 * and Walk collects each instruction with its offset. The tests compare body headers, locals,
 * field operands, heap strings, switch targets and exception clauses with what reflection reports.
 * A copy of Compute written through ILGenerator must also return what the original returns, and
 * OperandStack and Target are checked on their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

namespace CLIFileRW.Tests
{
    public class ReaderTests
    {
        /// <summary>
        /// Opened once for all tests, so the file is read and its metadata parsed a single time.
        /// </summary>
        static readonly CLIFile File = new CLIFile(typeof(Samples).Assembly.Location);

        static MethodDefTableCursor Method(string name)
        {
            MethodDefTableCursor c = (MethodDefTableCursor)File[TableNames.MethodDef].GetCursor();
            // The low 24 bits of a MethodDef token are the method's 1-based row.
            c.Goto(typeof(Samples).GetMethod(name).MetadataToken & 0xFFFFFF);
            return c;
        }

        static List<(long pos, ILInstruction il)> Walk(string name)
        {
            List<(long, ILInstruction)> r = new List<(long, ILInstruction)>();
            ILCursor c = Method(name).MethodBody.ILInstructions;
            while (c.Next()) r.Add((c.Position, c.Instr));
            // The cursor must stop exactly at the end of the IL, which shows every instruction was
            // decoded at its true length.
            Assert.Equal(typeof(Samples).GetMethod(name).GetMethodBody().GetILAsByteArray().Length, c.Position);
            return r;
        }

        [Theory]
        [InlineData("Tiny")]
        [InlineData("Compute")]
        [InlineData("Guarded")]
        public void MethodDefCursorGivesNameAndBodyHeader(string name)
        {
            System.Reflection.MethodBody rb = typeof(Samples).GetMethod(name).GetMethodBody();
            MethodDefTableCursor c = Method(name);
            Assert.Equal(name, c.Name);
            Assert.Equal(rb.MaxStackSize, c.MethodBody.MaxStack);
            Assert.Equal(rb.InitLocals, c.MethodBody.InitLocals);
            // MoreSections must be set exactly when the method has exception clauses.
            Assert.Equal(rb.ExceptionHandlingClauses.Count > 0, c.MethodBody.MoreSections);
        }

        [Fact]
        public void FieldOperandsGiveTheirFieldAndType()
        {
            List<(long pos, ILInstruction il)> code = Walk("Fields");
            List<FieldDesc> fields = code.Select(i => i.il.Field).Where(f => f != null).ToList();
            foreach (FieldDesc f in fields)
            {
                FieldInfo fi = f.GetReflectionField();
                // The reader is expected to give a null type for a field declared on a generic
                // type, since such a signature can be built on the type's generic parameters.
                Assert.Equal(fi.DeclaringType.IsGenericType ? null : fi.FieldType, f.Type.GetReflectionType());
            }
            // Both kinds of field token must occur: fields defined in this module (Field) and
            // fields referenced through MemberRef.
            Assert.Equal(new[] { TableNames.Field, TableNames.MemberRef }, fields.Select(f => f.Kind).Distinct().OrderBy(k => k));
            Assert.Superset(new HashSet<FieldInfo> { typeof(Samples).GetField("Count"), typeof(string).GetField("Empty") },
                fields.Select(f => f.GetReflectionField()).ToHashSet());
            Assert.Superset(new HashSet<Type> { typeof(int[]), typeof(List<int>), typeof(int), typeof(string), typeof(Samples), typeof(Box<int>) },
                fields.Select(f => f.Type.GetReflectionType()).ToHashSet());
            int methodToken = typeof(Samples).GetMethod("Tiny").MetadataToken;
            // Neither a MethodDef token nor a MemberRef token naming a method may be taken for a
            // field.
            Assert.False(FieldDesc.IsFieldFToken(File, methodToken));
            int callToken = code.First(i => i.il.op == OpCodes.Call).il.par.iv;
            Assert.Equal(TableNames.MemberRef, (TableNames)(callToken >> 24));
            Assert.False(FieldDesc.IsFieldFToken(File, callToken));
        }

        [Fact]
        public void LocalsSignatureGivesEachLocalsType()
        {
            IEnumerable<Type> expected = typeof(Samples).GetMethod("Several").GetMethodBody().LocalVariables.Select(l => l.LocalType);
            Assert.Equal(expected, Method("Several").MethodBody.LocalsSignature.Locals.Select(t => t.GetReflectionType()));
            Assert.Null(Method("Tiny").MethodBody.LocalsSignature);
        }

        [Fact]
        public void HeapsReadStringsAndRejectIndexesOutside()
        {
            int tk = Walk("Compute").Single(i => i.il.op == OpCodes.Ldstr).il.par.iv;
            // The low 24 bits of a ldstr operand index the #US heap.
            Assert.Equal("abc", File.UserStrings[tk & 0xFFFFFF]);
            // Index 0 of #Strings is the empty string.
            Assert.Equal("", File.Strings[0]);
            // An index equal to the heap's size lies outside it and must throw.
            Assert.Throws<BadImageFormatException>(() => File.Blob[File.Blob.Size]);
            Assert.Throws<BadImageFormatException>(() => File.Strings[(int)File.Strings.Begin.Length]);
        }

        [Fact]
        public void CursorReadsOperandsAndSwitchTargets()
        {
            List<(long pos, ILInstruction il)> consts = Walk("Consts");
            // 0x123456789AB needs both 4-byte halves, so this checks how the two halves are
            // joined.
            Assert.Equal(0x123456789AB, consts.Single(i => i.il.op == OpCodes.Ldc_I8).il.par.lv);
            Assert.Equal(2.5, consts.Single(i => i.il.op == OpCodes.Ldc_R8).il.par.dv);
            List<(long pos, ILInstruction il)> code = Walk("Compute");
            (long pos, ILInstruction il) sw = code.Single(i => i.il.op == OpCodes.Switch);
            Assert.Equal(4, sw.il.sw.Length);
            foreach (int t in sw.il.sw)
                Assert.Contains(sw.pos + 1 + 4 + 4 * 4 + t, code.Select(i => i.pos));
        }

        [Fact]
        public void NormalizeGivesLongForms()
        {
            ILInstruction il = new ILInstruction { op = OpCodes.Ldc_I4_S };
            // 0xFE read as a signed byte is -2, so the short constant must be sign-extended.
            il.par.bv = 0xFE;
            il = ILInstruction.Normalize(il);
            Assert.Equal(OpCodes.Ldc_I4, il.op);
            Assert.Equal(-2, il.par.iv);
            il = new ILInstruction { op = OpCodes.Ldloc_S };
            // A short local index is unsigned, so 200 stays 200.
            il.par.bv = 200;
            il = ILInstruction.Normalize(il);
            Assert.Equal(OpCodes.Ldloc, il.op);
            Assert.Equal(200, il.par.iv);
            il = new ILInstruction { op = OpCodes.Blt_S };
            // The long branch is 5 bytes against the short one's 2. An offset counted from the
            // instruction's end therefore shrinks by 3 to keep the same target: -10 becomes -13,
            // and 4 becomes 1.
            il.par.sbv = -10;
            il = ILInstruction.Normalize(il);
            Assert.Equal(OpCodes.Blt, il.op);
            Assert.Equal(-13, il.par.iv);
            il = new ILInstruction { op = OpCodes.Bge_Un_S };
            il.par.sbv = 4;
            il = ILInstruction.Normalize(il);
            Assert.Equal(OpCodes.Bge_Un, il.op);
            Assert.Equal(1, il.par.iv);
            // An instruction already in long form keeps its opcode.
            Assert.Equal(OpCodes.Blt_Un, ILInstruction.Normalize(new ILInstruction { op = OpCodes.Blt_Un }).op);
            // Macro forms become the general opcode, with their built-in index as the operand.
            il = ILInstruction.Normalize(new ILInstruction { op = OpCodes.Ldarg_2 });
            Assert.Equal(OpCodes.Ldarg, il.op);
            Assert.Equal(2, il.par.iv);
        }

        [Fact]
        public void SEHCursorGivesTheClauses()
        {
            Module m = typeof(Samples).Module;
            SEHTableCursor c = Method("Guarded").MethodBody.SEHTableCursor;
            foreach (ExceptionHandlingClause e in typeof(Samples).GetMethod("Guarded").GetMethodBody().ExceptionHandlingClauses)
            {
                Assert.True(c.Next());
                Assert.Equal(e.Flags, c.Flags);
                Assert.Equal((e.TryOffset, e.TryLength, e.HandlerOffset, e.HandlerLength), (c.TryOffset, c.TryLength, c.HandlerOffset, c.HandlerLength));
                if (e.Flags == ExceptionHandlingClauseOptions.Filter) Assert.Equal(e.FilterOffset, c.ClassTokenOrFilterOffset);
                // For a typed clause the value is a token that resolves to the caught type; for a
                // filter it is the filter's offset.
                if (e.Flags == ExceptionHandlingClauseOptions.Clause) Assert.Equal(e.CatchType, m.ResolveType(c.ClassTokenOrFilterOffset));
            }
            Assert.False(c.Next());
            // Several's body has no exception sections, yet a cursor is returned and gives no
            // clause, while Tiny gives no cursor at all.
            Assert.False(Method("Several").MethodBody.SEHTableCursor.Next());
            Assert.Null(Method("Tiny").MethodBody.SEHTableCursor);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void WrittenCopyReturnsWhatTheOriginalReturns(bool normalized)
        {
            MethodBody body = Method("Compute").MethodBody;
            DynamicMethod dm = new DynamicMethod("Copy", typeof(int), new[] { typeof(int) }, typeof(Samples));
            ILGenerator ilg = dm.GetILGenerator();
            // Locals are declared first and in order, so the copied local indexes refer to the
            // same slots.
            foreach (CLIType t in body.LocalsSignature.Locals)
                ilg.DeclareLocal(t.GetReflectionType());
            ILCursor c = body.ILInstructions;
            while (c.Next())
                (normalized ? ILInstruction.Normalize(c.Instr) : c.Instr).WriteInstruction(ilg);
            Func<int, int> copy = (Func<int, int>)dm.CreateDelegate(typeof(Func<int, int>));
            // The results must agree for inputs 0 through 5.
            for (int x = 0; x < 6; x++)
                Assert.Equal(Samples.Compute(x), copy(x));
        }

        [Fact]
        public void OperandStackPushesPopsAndPeeks()
        {
            OperandStack<int> s = new OperandStack<int>(1);
            // The indexer counts from the top: after pushing 1, 2 and 3, index 2 is 1.
            s.Push(1); s.Push(2); s.Push(3);
            Assert.Equal(3, s.Peek());
            Assert.Equal(1, s[2]);
            Assert.Equal(3, s.Pop());
            s.Push(4);
            // After 3 and 4 are popped, the stack holds 1 and 2: index 0 is 2 and Count is 2.
            // Index 2 is then out of range and throws.
            Assert.Equal((4, 2, 3), (s.Pop(), s[0], s.Count + 1));
            Assert.Throws<InvalidOperationException>(() => s[2]);
            s.Clear();
            Assert.Equal(0, s.Count);
            // An empty stack throws on both Pop and Peek.
            Assert.Throws<InvalidOperationException>(() => s.Pop());
            Assert.Throws<InvalidOperationException>(() => s.Peek());
        }

        [Fact]
        public void TargetOrdersAndPrintsAsILLabel()
        {
            Assert.True(new Target(0x10).CompareTo(new Target(0x2A)) < 0);
            // Targets order by offset and print as IL_ followed by four uppercase hex digits.
            Assert.Equal("IL_002A", new Target(0x2A).ToString());
            // Comparing with anything but a Target throws, even with a string that prints the
            // same.
            Assert.Throws<ArgumentException>(() => new Target(1).CompareTo("IL_0001"));
        }
    }
}
