using System;

namespace CLIFileRW
{
    using BT = MappedView.MapPtr;

    /// <summary>
    /// A type read from a signature blob (ECMA-335 II.23.2.12)
    /// </summary>
    public class CLIType
    {
        static readonly Type[] primitives =
        {
            null, typeof(void), typeof(bool), typeof(char), typeof(sbyte), typeof(byte), typeof(short), typeof(ushort),
            typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(string)
        };

        /// <summary>
        /// The element type (ELEMENT_TYPE_*) that starts the type
        /// </summary>
        public readonly int ElementType;
        Type type;

        /// <summary>
        /// Reads a type at p, skipping the custom modifiers and PINNED before it, and moves p past it
        /// </summary>
        internal CLIType(CLIFile f, ref BT p)
        {
            for (int m = p[0]; m == 0x1F || m == 0x20 || m == 0x45; m = p[0])
            {
                p += 1;
                if (m != 0x45) SignatureUtil.ReadCompressedInt(ref p);
            }
            ElementType = p[0];
            p += 1;
            if (ElementType < primitives.Length)
            {
                type = primitives[ElementType];
                return;
            }
            Type e;
            switch (ElementType)
            {
                case 0x0F:
                    e = new CLIType(f, ref p).type;
                    type = e == null ? null : e.MakePointerType();
                    break;
                case 0x10:
                    e = new CLIType(f, ref p).type;
                    type = e == null ? null : e.MakeByRefType();
                    break;
                case 0x11:
                case 0x12:
                    type = SignatureUtil.FindType(SignatureUtil.ReadCompressedInt(ref p), f);
                    break;
                case 0x13:
                case 0x1E:
                    SignatureUtil.ReadCompressedInt(ref p);
                    break;
                case 0x14:
                    e = new CLIType(f, ref p).type;
                    int rank = SignatureUtil.ReadCompressedInt(ref p);
                    for (int k = 0; k < 2; k++)
                        for (int n = SignatureUtil.ReadCompressedInt(ref p); n > 0; n--)
                            SignatureUtil.ReadCompressedInt(ref p);
                    type = e == null ? null : e.MakeArrayType(rank);
                    break;
                case 0x15:
                    p += 1;
                    e = SignatureUtil.FindType(SignatureUtil.ReadCompressedInt(ref p), f);
                    Type[] args = new Type[SignatureUtil.ReadCompressedInt(ref p)];
                    for (int i = 0; i < args.Length; i++)
                    {
                        args[i] = new CLIType(f, ref p).type;
                        if (args[i] == null) e = null;
                    }
                    type = e == null ? null : e.MakeGenericType(args);
                    break;
                case 0x16: type = typeof(TypedReference); break;
                case 0x18: type = typeof(IntPtr); break;
                case 0x19: type = typeof(UIntPtr); break;
                case 0x1C: type = typeof(object); break;
                case 0x1D:
                    e = new CLIType(f, ref p).type;
                    type = e == null ? null : e.MakeArrayType();
                    break;
                default:
                    throw new BadImageFormatException(String.Format("Unsupported element type 0x{0:X2}", ElementType));
            }
        }

        /// <summary>
        /// The reflection type, or null for a generic parameter and a type built on one
        /// </summary>
        public Type GetReflectionType()
        {
            return type;
        }
    }

    /// <summary>
    /// Reader of a FIELD signature
    /// </summary>
    public class FieldSig
    {
        /// <summary>
        /// Reads the type of a FIELD signature (0x06, modifiers, the type)
        /// </summary>
        public static CLIType Read(CLIFile f, BT p)
        {
            if (p[0] != 0x06)
                throw new BadImageFormatException("Not a field signature");
            p += 1;
            return new CLIType(f, ref p);
        }
    }

    /// <summary>
    /// The types of a method's local variables, read from a LOCAL_SIG
    /// </summary>
    public class LocalsVarSig
    {
        /// <summary>
        /// Each local's type, in order
        /// </summary>
        public readonly CLIType[] Locals;

        public LocalsVarSig(CLIFile f, BT p)
        {
            if (p[0] != 0x07)
                throw new BadImageFormatException("Not a local variable signature");
            p += 1;
            Locals = new CLIType[SignatureUtil.ReadCompressedInt(ref p)];
            for (int i = 0; i < Locals.Length; i++)
                Locals[i] = new CLIType(f, ref p);
        }
    }
}
