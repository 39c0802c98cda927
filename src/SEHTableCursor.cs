using System;
using System.Reflection;

namespace CLIFileRW
{
    using BT = MappedView.MapPtr;

    /// <summary>
    /// Walks the exception-handling clauses in the sections after a method's IL (ECMA-335 II.25.4.5, II.25.4.6)
    /// </summary>
    public class SEHTableCursor
    {
        BT next;
        BT clause;
        bool more;
        bool fat;
        int left;

        /// <summary>
        /// Starts at the first section; a position with no length means the body has none
        /// </summary>
        internal SEHTableCursor(BT section)
        {
            next = section;
            more = section.Length > 0;
        }

        /// <summary>
        /// Moves to the next clause; false when no section has one left
        /// </summary>
        public bool Next()
        {
            if (left > 0) clause += fat ? 24 : 12;
            while (left == 0)
            {
                if (!more) return false;
                fat = (next[0] & 0x40) != 0;
                int size = fat ? ((int)next >> 8) & 0xFFFFFF : next[1];
                left = (next[0] & 1) != 0 ? (size - 4) / (fat ? 24 : 12) : 0;
                more = (next[0] & 0x80) != 0;
                clause = next + 4;
                next += (size + 3) & ~3;
            }
            left--;
            return true;
        }

        public ExceptionHandlingClauseOptions Flags { get { return (ExceptionHandlingClauseOptions)(fat ? (int)clause : (short)clause & 0xFFFF); } }
        public int TryOffset { get { return fat ? (int)(clause + 4) : (short)(clause + 2) & 0xFFFF; } }
        public int TryLength { get { return fat ? (int)(clause + 8) : clause[4]; } }
        public int HandlerOffset { get { return fat ? (int)(clause + 12) : (short)(clause + 5) & 0xFFFF; } }
        public int HandlerLength { get { return fat ? (int)(clause + 16) : clause[7]; } }
        /// <summary>
        /// The class token of a typed handler, or the filter's offset of a filter
        /// </summary>
        public int ClassTokenOrFilterOffset { get { return (int)(clause + (fat ? 20 : 8)); } }
    }
}
