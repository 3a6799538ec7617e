/*
 * Shared contracts for exporting an object as a string-keyed dictionary, writing single keys, and
 * exposing a readable id.
 */
using System.Collections.Generic;

namespace SelleMex.Data.Core
{
    public interface IKeyValues
    {
        Dictionary<string, object> ToKeyValues();
    }
    public interface IKeyValuesWritable : IKeyValues
    {
        void SetKeyValue(string key, object val);
    }

    public interface IReadableId
    {
        string ReadableId { get; }
    }
}
