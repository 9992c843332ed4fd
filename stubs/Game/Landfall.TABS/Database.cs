// Stand-in for the game (Landfall.TABS): the content database's entries: an item's id and
// its entity record (name, id, icon).
using System;
using UnityEngine;

namespace Landfall.TABS
{
    // An item's id: the mod it comes from (0 and below for the game's own) and its number.
    [Serializable]
    public struct DatabaseID : IEquatable<DatabaseID>
    {
        public int m_modID;
        public int m_ID;

        public DatabaseID(int modID, int id)
        {
            m_modID = modID;
            m_ID = id;
        }

        public bool Equals(DatabaseID other) { return m_modID == other.m_modID && m_ID == other.m_ID; }
        public override bool Equals(object obj) { return obj is DatabaseID other && Equals(other); }
        public override int GetHashCode() { return m_modID * 397 ^ m_ID; }
        public override string ToString() { return m_modID + ":" + m_ID; }
    }

    [Serializable]
    public class DatabaseEntity
    {
        public string Name;
        public DatabaseID GUID;
        public Sprite SpriteIcon;
    }

    // An item the database lists.
    public interface IDatabaseEntity
    {
    }
}
