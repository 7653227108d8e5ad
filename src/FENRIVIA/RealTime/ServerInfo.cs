using Haste.Data;
using UnityEngine;

namespace FENRIVIA.RealTime
{
    /// <summary>
    /// Empty class in the FENRIVIA.RealTime namespace; it holds no members.
    /// </summary>
    public class ServerInfo
    {
    }
}
