/*
 * Declares four internal unit-control channels (freeze, walking, weapons, abilities) and a static
 * string key constant.
 */
using HarmonyLib;

namespace AlroTec
{
    internal enum UnitControlChannel
    {
        Freeze = 0,
        Walking = 1,
        Weapons = 2,
        Abilities = 3
    }

    public static class WpnX
    {
        public const string KeyUntrip = "UNTRIPUNIT";
    }
}
