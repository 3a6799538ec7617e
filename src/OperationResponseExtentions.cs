/*
 * Helpers for Photon operation responses: they compare the return code and deserialize the
 * byte-array payloads stored under two fixed parameter keys.
 */
using ExitGames.Client.Photon;
using System.Collections.Generic;

using SelleMex.Data;
using PrilaRia.Common;

public static class OperationResponseExtentions
{
    private const byte PayloadParameter = 127;
    private const byte PayloadMoreParameter = 164;

    /// <summary>
    /// A null response never matches; the enum is compared as a short.
    /// </summary>
    public static bool Returns(this OperationResponse self, ReturnCode code)
    {
        return self != null && self.ReturnCode == ((short) code);
    }

    /// <summary>
    /// A null response gives default(T). A missing key makes the Dictionary indexer throw
    /// KeyNotFoundException, and a value that is not a byte[] reaches Deserialize as null through
    /// `as`.
    /// </summary>
    public static T Payload<T>(this OperationResponse self)
    {
        if (self == null)
        {
            return default(T);
        }
        return Data.Deserialize<T>(((Dictionary<byte, object>) self.Parameters)[PayloadParameter] as byte[]);
    }

    /// <summary>
    /// Same handling as Payload, but for the second parameter key.
    /// </summary>
    public static T PayloadMore<T>(this OperationResponse self)
    {
        if (self == null)
        {
            return default(T);
        }
        return Data.Deserialize<T>(((Dictionary<byte, object>) self.Parameters)[PayloadMoreParameter] as byte[]);
    }
}
