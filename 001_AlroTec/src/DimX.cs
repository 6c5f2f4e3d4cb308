/*
 * Holds the shared settings key, menu labels and queue numbers for the ScreenDim feature, plus two
 * logging helpers that tag each message with "(ScreenDim)" and drop it when the plugin log is not
 * yet set.
 */
using System.Reflection.Emit;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace AlroTec
{
    public static class DimX
    {
        public const string KeyDim = "SCREENDIM";
        public const string ActFlash = "Darken, then come back";
        public const string ActStay = "Darken and stay";
        public const string ActRestore = "Restore now";
        public const string Connected = "Connected objects";
        public const string Marked = "Marked objects";
        public const string Both = "Connected + marked objects";
        public const string Legacy = "All transparent effects (legacy)";
        public const int DimQueue = 4999;
        public const int ExemptQueue = 5000;
        public const int LegacyQueue = 2999;

        /// <summary>
        /// Writes an info line through the plugin log, or does nothing when that log is null.
        /// </summary>
        internal static void Info(string text)
        {
            if (AlroTecPlugin.Log != null)
            {
                AlroTecPlugin.Log.LogInfo("(ScreenDim) " + text);
            }
        }

        /// <summary>
        /// Writes a warning line through the plugin log, or does nothing when that log is null.
        /// </summary>
        internal static void Warn(string text)
        {
            if (AlroTecPlugin.Log != null)
            {
                AlroTecPlugin.Log.LogWarning("(ScreenDim) " + text);
            }
        }

        /// <summary>
        /// Groups the three action labels in a fixed order, so callers can list or index them
        /// together.
        /// </summary>
        public static readonly string[] Actions = { ActFlash, ActStay, ActRestore };
        /// <summary>
        /// Groups the four exempt-mode labels, with the legacy mode last.
        /// </summary>
        public static readonly string[] ExemptModes = { Connected, Marked, Both, Legacy };
    }
}
