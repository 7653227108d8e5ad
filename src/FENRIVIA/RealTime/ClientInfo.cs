using Haste.Data;


namespace FENRIVIA.RealTime
{
    /// <summary>
    /// Empty class in the FENRIVIA.RealTime namespace; it holds no members.
    /// </summary>
    public class ClientInfo
    {
    }
}
