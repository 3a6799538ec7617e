// Stand-in for the Photon client (Photon3Unity3D.dll): a server's answer to an operation.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public class OperationResponse
    {
        public short ReturnCode;
        public Dictionary<byte, object> Parameters;
    }
}
