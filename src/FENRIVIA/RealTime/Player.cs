using Haste.Data;

namespace FENRIVIA.RealTime
{
    /// <summary>
    /// A player of the current room, as the server numbers it. The user property and the local
    /// flag of the constructor are not kept: nothing reads them.
    /// </summary>
    public class Player
    {
        /// <summary>
        /// The owner number of master-owned objects; players are numbered from 1.
        /// </summary>
        public const byte MasterNr = 0;

        public Player(byte playerNr, DataObject userProperty, bool isLocal, bool isMaster)
        {
            PlayerNr = playerNr;
            IsMaster = isMaster;
        }

        public byte PlayerNr { get; private set; }
        public bool IsMaster { get; set; }
    }
}
