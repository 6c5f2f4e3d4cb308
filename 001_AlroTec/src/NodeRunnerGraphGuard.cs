/*
 * Replaces NodeRunner.Begin with a prefix that always returns false, so the original method body
 * never runs. It starts a runner at most once per NodeGraphLease. It requires a recoverable graph,
 * a Unit on the root and a passing GraphIntegrity check. It then swaps the runner's nodeScene for
 * the lease's scene and starts the lease's Initialize coroutine. Any exception is logged with the
 * runner's name.
 */
using System.IO;
using HarmonyLib;
using IDK;
using Landfall.TABS;

namespace AlroTec
{
    [HarmonyPatch(typeof(NodeRunner), nameof(NodeRunner.Begin))]
    public static class NodeRunnerGraphGuard
    {
        /// <summary>
        /// Runs after other prefixes on Begin.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static bool Prefix(NodeRunner __instance)
        {
            var lease = __instance.GetComponent<NodeGraphLease>();
            if (lease != null && lease.Started) return false;
            try
            {
                if (!NodeGraphRuntime.Recover(__instance))
                    throw new InvalidDataException("Missing graph; no valid matching AC GUID graph could be recovered.");

                if (__instance.transform.root.GetComponent<Unit>() == null) return false;
                if (!GraphIntegrity.CanRun(__instance.nodeScene)) return false;
                if (lease == null) lease = __instance.gameObject.AddComponent<NodeGraphLease>();
                // A new scene from NodeGraphRuntime.Copy goes to the lease only when the lease
                // holds none or holds one other than the runner's.
                if (lease.Scene == null || lease.Scene != __instance.nodeScene)
                    lease.Own(NodeGraphRuntime.Copy(__instance.nodeScene));
                __instance.nodeScene = lease.Scene;
                lease.Started = true;
                __instance.StartCoroutine(lease.Initialize(__instance));
            }
            catch (System.Exception e)
            {
                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogError("(AC graph) Cannot start '" + __instance.name + "': " + e);
            }
            return false;
        }
    }
}
