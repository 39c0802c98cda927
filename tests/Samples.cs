/*
 * Static fields and methods whose bodies exercise different kinds of code: a loop, a switch,
 * constant and string loads, static and generic field access, several locals, and nested exception
 * handlers with a filter. All values derive from the static fields' initial values.
 */
using System;
using System.Collections.Generic;

namespace CLIFileRW.Tests
{
    public class Box<T>
    {
        public T Value;
    }

    /// <summary>
    /// Code whose metadata and IL the tests read, with reflection giving the truth
    /// </summary>
    public class Samples
    {
        public static int Count = 3;
        public static string Name = "name";
        public static int[] Numbers = { 1, 2 };
        public static List<int> List = new List<int>();
        public static Samples Self;
        public static Box<int> Boxed = new Box<int> { Value = 5 };

        public static void Tiny()
        {
        }

        public static int Compute(int x)
        {
            int sum = 0;
            // With initial values and x = 2 the loop adds 0 and 3, so sum is 3. Case 2 triples it
            // to 9, and the return gives 9 + 4 + 5 = 18.
            for (int i = 0; i < x; i++) sum += i * Count;
            switch (x)
            {
                case 0: sum += 7; break;
                case 1: sum -= 2; break;
                case 2: sum *= 3; break;
                case 3: sum += "abc".Length; break;
            }
            return sum + Name.Length + Boxed.Value;
        }

        public static object Fields()
        {
            // The three integers add first (2 + 0 + 3 = 5), then concatenate with Name, null Self
            // and Boxed.Value to give "5name5".
            return Numbers.Length + List.Count + Count + Name + Self + Boxed.Value + string.Empty;
        }

        public static double Consts(int x)
        {
            // This constant exceeds the 32-bit range, so it needs a 64-bit load.
            long big = 0x123456789AB;
            double d = 2.5;
            return big + d + x;
        }

        public static int Several()
        {
            string s = "x";
            int[] a = { 1 };
            List<int> l = new List<int>();
            Box<string> b = null;
            double d = 1;
            return s.Length + a.Length + l.Count + (b == null ? 0 : 1) + (int)d;
        }

        public static int Guarded(int x)
        {
            try
            {
                // For x = 0 the catch sets -1 and finally makes it 0. For x = 5 the result is 2 +
                // 1 = 3.
                try { x = 10 / x; }
                catch (DivideByZeroException) { x = -1; }
                finally { x++; }
            }
            catch (Exception e) when (e.Message.Length > x) { x = 0; }
            return x;
        }
    }
}
