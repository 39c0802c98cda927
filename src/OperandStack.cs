using System;
using System.Collections.Generic;

namespace CLIFileRW
{
    public class OperandStack<T>
    {
        /// <summary>
        /// sp counts the live values; data can hold more slots than sp because Pop keeps its slot,
        /// so data.Count is never used as the size.
        /// </summary>
        int sp;
        List<T> data;
        public OperandStack()
        {
            sp = 0;
            data = new List<T>();
        }

        /// <summary>
        /// sz only sets the initial capacity; the stack still starts empty.
        /// </summary>
        public OperandStack(int sz)
        {
            sp = 0;
            data = new List<T>(sz);
        }

        public int Count
        {
            get { return sp; }
        }

        public T Pop()
        {
            if (sp == 0)
            {
                throw new InvalidOperationException("Stack is empty");
            }
            var val = data[sp - 1];
            // Zero out the value so the garbage collector can collect it if needed (this is unnecessary for primitive types)
            data[sp - 1] = default(T);
            --sp;
            return val;
        }
        
        public void Push(T v)
        {
            // A slot is appended only when every existing slot is live; otherwise one left by an
            // earlier Pop is reused.
            if (sp == data.Count)
            {
                data.Add(v);
            }
            else
            {
                data[sp] = v;
            }
            ++sp;
        }

        public T Peek()
        {
            if (sp == 0)
            {
                throw new InvalidOperationException("Stack is empty");
            }
            return data[sp - 1];
        }
        /// <summary>
        /// Peeks the value at the specified depth
        /// </summary>
        /// <param name="idx">The depth of the value to peek (0 = peek).</param>
        /// <returns>Value on stack</returns>
        public T this[int idx]
        {
            get
            {
                if (idx >= sp)
                {
                    throw new InvalidOperationException("Not enough values on the operand stack");
                }

                // Depth counts down from the top: with sp = 3, idx 0 reads data[2] and idx 2 reads
                // data[0].
                return data[(sp - idx - 1)];
            }
        }
        /// <summary>
        /// Clears the data from the stack
        /// </summary>
        public void Clear()
        {
            sp = 0;
            // Unlike Pop, this also drops the spare slots.
            data.Clear();
        }
    }
}
