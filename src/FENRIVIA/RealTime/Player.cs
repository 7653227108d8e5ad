using Haste.Data;

namespace FENRIVIA.RealTime
{
    /// <summary>
    /// A player of the current room, as the server numbers it.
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
            UserProperty = userProperty;
            IsLocal = isLocal;
            IsMaster = isMaster;
        }

        public byte PlayerNr { get; private set; }
        public DataObject UserProperty { get; private set; }
        public bool IsLocal { get; private set; }
        public bool IsMaster { get; set; }
    }
}
