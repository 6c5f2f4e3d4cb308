// Stand-in of the game's content database: props by database id and the combat moves.
using System.Collections.Generic;
using UnityEngine;

namespace Landfall.TABS
{
    public class ContentDatabase
    {
        private static ContentDatabase s_Instance;
        public static ContentDatabase Instance() { return s_Instance ?? (s_Instance = new ContentDatabase()); }
        private readonly Dictionary<DatabaseID, GameObject> m_Props = new Dictionary<DatabaseID, GameObject>();
        public void AddProp(DatabaseID id, GameObject prop) { m_Props[id] = prop; }
        public GameObject GetProp(DatabaseID id) { return m_Props.TryGetValue(id, out GameObject p) ? p : null; }
        private readonly List<GameObject> m_CombatMoves = new List<GameObject>();
        public void AddCombatMove(GameObject move) { if (!m_CombatMoves.Contains(move)) m_CombatMoves.Add(move); }
        /// <summary>The moves and abilities units can be given (prefabs with DodgeMove or SpecialAbility).</summary>
        public IEnumerable<GameObject> GetAllCombatMoves() { return m_CombatMoves; }
    }
}
