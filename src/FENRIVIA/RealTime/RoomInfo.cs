/*
 * Holds a room's player list and its property DataObject.
 */
using System.Collections.Generic;
using Haste.Data;

namespace FENRIVIA.RealTime
{
    class RoomInfo
    {
        private readonly List<Player> _players = new List<Player>();
        private DataObject _roomProperties = new DataObject();

        public RoomInfo()
        {
        }

        public List<Player> Players { get { return _players; } }

        public DataObject RoomProperties { get { return _roomProperties; } }

        public void AddNewPlayer(Player player)
        {
            _players.Add(player);
        }

        public void RemovePlayer(byte playerNr)
        {
            // Removes every player with that number, duplicates included; an unknown number
            // changes nothing.
            _players.RemoveAll(player => player.PlayerNr == playerNr);
        }

        public void SetRoomProperties(DataObject properties)
        {
            // Replaces the stored reference rather than merging, so RoomProperties afterwards
            // returns the passed object.
            _roomProperties = properties;
        }
    }
}
