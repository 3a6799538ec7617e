/*
 * An exception type that carries only a message, passed to the base Exception.
 */
using System;

namespace SelleMex.Data
{
    public class DataException : Exception
    {
        public DataException(string message) : base(message) { }
    }
}
