using System;
using System.Collections.Generic;

namespace AlroTec
{
    /// <summary>
    /// The ability picker offers two lists, spawnable ability components and the game's own
    /// abilities, so the stored value has to say which one it means. "AC: " names a spawnable
    /// component and "Game: " a game ability. "(not used - use the AC ability above)" is the
    /// placeholder the game ability slot carries. A name with no prefix comes from an older node
    /// and is worked out when it is read.
    /// </summary>
    internal static class RunAbilitySelection
    {
        internal const string AcPrefix = "AC: ";
        internal const string GamePrefix = "Game: ";

        /// <summary>True when the stored value is an actual pick — not blank, not a placeholder.</summary>
        internal static bool IsSelected(string value)
        {
            return !X.IsBlank(value)
                && value != "(none - pick an ability)"
                && value != "Ability"
                && value != "(not used - use the AC ability above)";
        }

        private static bool HasSource(string value)
        {
            return value != null
                && (value.StartsWith(AcPrefix, StringComparison.Ordinal) || value.StartsWith(GamePrefix, StringComparison.Ordinal));
        }

        /// <summary>
        /// The name to run plus whether it is a game ability. A prefixed name decides directly;
        /// otherwise a pick in the old game ability slot wins. An unprefixed name counts as a game
        /// ability only when no ability component has that name and the game's list holds it.
        /// </summary>
        internal static void Read(string[] fields, out string name, out bool game)
        {
            name = X.Get(fields, 0, "");
            game = false;
            // A prefixed value settles the source outright, and the old game ability slot is not
            // consulted.
            if (name.StartsWith(GamePrefix, StringComparison.Ordinal)) { name = name.Substring(GamePrefix.Length); game = true; return; }
            if (name.StartsWith(AcPrefix, StringComparison.Ordinal)) { name = name.Substring(AcPrefix.Length); return; }

            string gameField = X.Get(fields, 6, "");
            // On an old node, a pick in the game ability slot wins even when the first slot also
            // holds a name.
            if (IsSelected(gameField)) { name = gameField; game = true; return; }
            // A blank or placeholder first slot gives an empty name, which RunAbilityNode treats
            // as no ability selected.
            if (!IsSelected(name)) { name = ""; return; }

            // Unprefixed, from a node saved before the prefixes existed.
            bool isComponent = false;
            if (IDK.Main.abilites != null)
            {
                foreach (string key in IDK.Main.abilites.Keys)
                {
                    // Case-insensitive, like the lookup in RunAbilityNode.RunSpawned, so a name
                    // that would spawn there counts as a component.
                    if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase)) { isComponent = true; break; }
                }
            }
            GameAbilityCache.Build(false);
            game = !isComponent && GameAbilityCache.Has(name);
        }

        /// <summary>
        /// Upgrade a node saved before the prefixes existed: a pick in the old game ability slot
        /// moves into the first slot with the game prefix, and the extra slots are dropped.
        /// </summary>
        internal static void Migrate(List<string> fields)
        {
            if (fields == null) return;
            while (fields.Count < 6) fields.Add("");
            string gameField = fields.Count > 6 ? fields[6] : "";
            // A first slot that already has a prefix is kept. Example: first slot "Fireball" with
            // "Stomp" in the game ability slot becomes "Game: Stomp".
            if (IsSelected(gameField) && !HasSource(fields[0])) fields[0] = GamePrefix + gameField;
            // Leaves exactly six slots, so later reads never see the old game ability slot.
            if (fields.Count > 6) fields.RemoveRange(6, fields.Count - 6);
        }
    }
}
