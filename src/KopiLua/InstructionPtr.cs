/*
 * Emulates a C-style pointer into an array of 32-bit instruction words as a shared array plus an
 * offset, so code can index relative to the current position, step forwards or backwards and
 * compare positions. The comparison operators look only at pc, so they mean something only between
 * pointers over the same array. FilePtr just holds a Stream reference.
 */
using System;
using System.IO;

namespace KopiLua
{
    using lua_Number = System.Double;
    using lua_Integer = System.Int32;
    public class InstructionPtr
    {
        public uint[] codes;
        public int pc;

        public InstructionPtr()
        {
            codes = null;
            pc = -1;
        }
        public InstructionPtr(uint[] codes, int pc)
        {
            this.codes = codes;
            this.pc = pc;
        }
        /// <summary>
        /// Gives an independent pointer at the same position, so inc or dec on the copy leaves the
        /// original in place; null passes through.
        /// </summary>
        public static InstructionPtr Assign(InstructionPtr ptr)
        {
            if (ptr == null)
                return null;
            return new InstructionPtr(ptr.codes, ptr.pc);
        }
        /// <summary>
        /// Indexing is relative to pc: with pc 5, ptr[2] touches codes[7] and ptr[-1] touches
        /// codes[4].
        /// </summary>
        public uint this[int index]
        {
            get { return codes[pc + index]; }
            set { codes[pc + index] = value; }
        }
        /// <summary>
        /// Post-increment: returns a copy at the old position, then advances the caller's object;
        /// both still share codes, so writes through either land in the same array.
        /// </summary>
        public static InstructionPtr inc(ref InstructionPtr ptr)
        {
            InstructionPtr ret = new InstructionPtr(ptr.codes, ptr.pc);
            ptr.pc++;
            return ret;
        }
        /// <summary>
        /// Post-decrement, mirroring inc.
        /// </summary>
        public static InstructionPtr dec(ref InstructionPtr ptr)
        {
            InstructionPtr ret = new InstructionPtr(ptr.codes, ptr.pc);
            ptr.pc--;
            return ret;
        }
        public static Boolean operator <(InstructionPtr p1, InstructionPtr p2)
        {
            return (p1.pc < p2.pc);
        }
        public static Boolean operator >(InstructionPtr p1, InstructionPtr p2)
        {
            return (p1.pc > p2.pc);
        }
        public static Boolean operator <=(InstructionPtr p1, InstructionPtr p2)
        {
            return (p1.pc <= p2.pc);
        }
        public static Boolean operator >=(InstructionPtr p1, InstructionPtr p2)
        {
            return (p1.pc >= p2.pc);
        }
    }
    public class FilePtr
    {
        public Stream file;
        public FilePtr()
        {
        }
    }
}
