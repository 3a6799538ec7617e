/*
 * A plain enum of six value kinds, with INTEGER first and therefore the default.
 */
using Artemis;
using System;
using SelleMex.Data.Core;

namespace SelleMex.Data.Scripting
{
    public enum ValueType
    {
        INTEGER, FLOAT, STRING, BOOLEAN, TABLE, ENTITY
    }
}
