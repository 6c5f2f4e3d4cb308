/*
 * Harmony postfix on the conversion from SavedNodeScene to NodeScene. For every saved node in the
 * converted scene, it first applies the save-compatibility migrations to the stored field strings.
 * It then pads the field list with empty strings until it is as long as the blueprint's. Padding
 * counts are logged for each scene and added to a total kept across scenes. Any exception is
 * logged and ignored, leaving the nodes already processed changed.
 */
using System;
using HarmonyLib;
using IDK;

namespace AlroTec
{
    [HarmonyPatch(typeof(SavedNodeScene), nameof(SavedNodeScene.SavedNodeSceneToNodeScene))]
    public static class FieldPadFix
    {
        /// <summary>
        /// Static totals covering every scene converted since load.
        /// </summary>
        private static int _paddedTotal, _scenesSeen;

        private static void Postfix(NodeScene __result)
        {
            try
            {
                if (__result == null) return;
                SavedNode[] nodes = __result.everyNode;
                if (nodes == null || nodes.Length == 0) return;

                int paddedThisScene = 0;
                for (int i = 0; i < nodes.Length; i++)
                {
                    SavedNode sn = nodes[i];
                    if (sn == null) continue;
                    NodeBlueprint bp = sn.blueprint;
                    if (bp == null) continue;
                    var bpFields = bp.fields;
                    if (bpFields == null || bpFields.Count == 0) continue;
                    // A null field list becomes an empty one, so the migrations can run and the
                    // padding fills in every field.
                    if (sn.fields == null) sn.fields = new System.Collections.Generic.List<string>();
                    // save-compat migrations run BEFORE the pad loop (padding only adds trailing
                    // fields, so field order stays stable for migration purposes)
                    if (bp.key == "RUN_ABILITY")
                        RunAbilitySelection.Migrate(sn.fields);
                    // Spawn projectile's hit rule: saved "Instant hit" values upgrade to the
                    // "Forced target hit" name.
                    if (NodeVersions.IsEnhanced(bp, "SPAWNPROJ")
                        && sn.fields.Count > 11
                        && sn.fields[11] == "Instant hit")
                        sn.fields[11] = "Forced target hit";
                    // colour migration (see ColorEditing)
                    if (NodeVersions.IsEnhanced(bp, "COLOR") || NodeVersions.IsEnhanced(bp, "COLORHSV"))
                        ColorEditing.NormalizeSaved(sn.fields);
                    // collision migration: the toggle's mode field (see CollisionX)
                    if (bp.key == "TOGGLEUNITCOLLISION" && sn.fields.Count > 1)
                        sn.fields[1] = CollisionX.NormalizeMode(sn.fields[1]);

                    // For example, a blueprint with 9 fields and a saved node with 7 gets two ""
                    // entries added. Lists already as long as the blueprint, or longer, are left
                    // at their length.
                    while (sn.fields.Count < bpFields.Count)
                    {
                        sn.fields.Add("");
                        paddedThisScene++;
                    }
                }
                // Counted only for scenes that contain at least one node.
                _scenesSeen++;
                if (paddedThisScene > 0)
                {
                    _paddedTotal += paddedThisScene;
                    if (AlroTecPlugin.Log != null)
                        AlroTecPlugin.Log.LogInfo("(FieldPadFix) 技能 '" + __result.sceneName + "' 补齐了 "
                            + paddedThisScene + " 个缺失字段（老存档 vs 新蓝图），这样它在编辑器里能正常打开。累计 "
                            + _paddedTotal + " 个。");
                }
            }
            catch (Exception e)
            {
                // An exception here stops the loop, so the later nodes in that scene are neither
                // migrated nor padded.
                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogWarning("(FieldPadFix) 出错（已忽略）: " + e.Message);
            }
        }
    }
}
