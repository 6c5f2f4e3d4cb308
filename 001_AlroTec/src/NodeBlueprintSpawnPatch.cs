using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace AlroTec
{
    /// <summary>
    /// Adjusts every spawned node's background height and wires the run-ability picker when its
    /// node is spawned.
    /// </summary>
    [HarmonyPatch(typeof(IDK.NodeBlueprint), "Spawn")]
    public static class NodeBlueprintSpawnPatch
    {
        private static bool _bgLogged;

        /// <summary>
        /// The stock panel background grows as a power law of the field count:
        /// 5 + (count-1)^1.4 * 12. For nodes with many fields that leaves a tall gap at the bottom.
        /// Where the stock height exceeds the linear rule count * 26 + 60, the background is shrunk
        /// by the difference; smaller nodes keep the stock border.
        /// </summary>
        private static void FixBackgroundHeight(IDK.Node node)
        {
            try
            {
                IDK.NodeBlueprint bp = node.blueprint;
                if (bp == null || bp.fields == null) return;
                int fc = bp.fields.Count;
                // Example: 3 fields give a stock height of 36 against a linear 138, so there is
                // nothing to cut.
                if (fc <= 3) return;   // small nodes keep the stock border

                Transform bg = node.transform.Find("Background");
                if (bg == null) return;

                // The first cut comes at 14 fields: 440 stock against 424 linear. Example: 20
                // fields give 745 against 580, a cut of 165.
                int oldH = (int)(System.Math.Pow(fc - 1, 1.4) * 12.0) + 5;   // stock power-law height
                int newH = fc * 26 + 60;                                     // linear height
                int cut = oldH - newH;
                if (cut <= 0) return;

                Vector3 s = bg.localScale;
                // 100 height units per unit of scale: a cut of 16 lowers the y scale by 0.16.
                s.y -= cut / 100f;
                bg.localScale = s;

                // Logged once per session, for the first node that is cut.
                if (!_bgLogged)
                {
                    _bgLogged = true;
                    if (AlroTecPlugin.Log != null)
                        AlroTecPlugin.Log.LogInfo("(NodeLayout) 节点背景高度已改成线性：字段 " + fc + " 个时，"
                            + oldH + " -> " + newH + "（原来的幂函数会让高节点底部空一大块）。");
                }
            }
            catch { /* layout drifted → keep the game's own border */ }
        }

        private static void Postfix(IDK.Node __result)
        {
            if (__result == null || __result.blueprint == null) return;

            // Runs for every node, before the key check.
            FixBackgroundHeight(__result);
            if (__result.blueprint.key != "RUN_ABILITY") return;

            try
            {
                Transform fields = __result.transform.Find("Fields");
                Transform slot = fields != null ? fields.Find("Ability") : null;
                // A marked slot is already wired, so the listener is never added twice.
                if (slot == null || slot.GetComponent<AbilityPickerMarker>() != null) return;

                Button b = slot.GetComponentInChildren<Button>(true);
                // Thrown into the catch below so a missing button gets logged.
                if (b == null) throw new InvalidOperationException("Run ability picker button was not created.");

                // Without this the slot's label reads "Ability" — its stock key name.
                NodeFieldDefaults.Set(__result, 0, "(none - pick an ability)");

                // The stock listeners are removed so the click only opens this picker.
                b.onClick.RemoveAllListeners();
                b.onClick.AddListener(delegate
                {
                    try
                    {
                        GameAbilityCache.Build(true);   // the game's own list, fresh
                        IDK.NodeManager manager = SafeSearch.FindObjectOfType<IDK.NodeManager>();
                        if (manager == null) return;
                        // The pick goes to slot 0. __result is checked again in case the node was
                        // destroyed while the list was open.
                        manager.ShowListItems(AlroTecPlugin.AbilityOptions(), delegate (string picked) { if (__result != null) NodeFieldDefaults.Set(__result, 0, picked); }, true);
                    }
                    catch (Exception e) { if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogError("(AbilityPicker) " + e); }
                });

                slot.gameObject.AddComponent<AbilityPickerMarker>();   // idempotency tag
            }
            catch (Exception e) { if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogError("(AbilityPicker) " + e); }
        }
    }

    public class AbilityPickerMarker : MonoBehaviour { }
}
