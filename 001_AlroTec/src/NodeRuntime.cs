using System.Collections.Generic;

namespace AlroTec
{
    internal static class GraphSaveLookup
    {
        internal static SaveState Current;

        internal sealed class SaveState
        {
            /// <summary>
            /// Each state links to the one it replaced, so states form a chain ending at Current.
            /// </summary>
            internal SaveState Previous;
            internal long Started;
            internal int Nodes;
            internal readonly Dictionary<int, int> Ids = new Dictionary<int, int>();
        }
    }

    internal enum DamageFilter
    {
        Both = 0,
        Weapon = 1,
        Skill = 2,
        Any = 3,
    }

    internal enum DamageOrigin
    {
        Unknown = 0,
        Weapon = 1,
        Skill = 2,
    }
}
