/*
 * Holds the option strings for the launch trigger node's dropdown fields, grouped into one array
 * per field, plus thin forwarders to X's field readers.
 */
using IDK;

namespace AlroTec
{
    internal static class ActionX
    {
        // ── WhenUnitLaunched ———————————————————————————————
        public const string KeyLaunchTrigger   = "WHENUNITLAUNCHED";
        public const string LaunchRepeatFirst  = "First launch only";
        public const string LaunchRepeatEach   = "Every launch";
        public const string LaunchRepeatWhile  = "Keep firing while airborne";
        public const string SpeedMainRig       = "Main body velocity";
        public const string SpeedCurrent       = "Smoothed velocity";
        public const string SpeedTotal         = "Total speed";
        public const string SpeedVertical      = "Vertical speed";
        public static readonly string[] LaunchRepeats =
        {
            LaunchRepeatFirst, LaunchRepeatEach, LaunchRepeatWhile
        };
        public static readonly string[] SpeedSources =
        {
            SpeedMainRig, SpeedCurrent
        };
        public static readonly string[] SpeedTypes =
        {
            SpeedTotal, SpeedVertical
        };

        /// <summary>
        /// Num and Get pass straight through to X.Num and X.Get, with the field array, index and
        /// default.
        /// </summary>
        public static float Num(string[] f, int i, float d) { return X.Num(f, i, d); }
        public static string Get(string[] f, int i, string d) { return X.Get(f, i, d); }
    }
}
