/*
 * Declares two internal enums, DamageFilter and DamageOrigin, with explicit values starting at
 * zero.
 */
using System.Collections.Generic;

namespace AlroTec
{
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
