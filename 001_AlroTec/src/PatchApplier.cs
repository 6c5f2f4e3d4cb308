/*
 * Static facade that creates one PatchHost for this assembly under a fixed Harmony id and forwards
 * patching, retrying and counters to it. ApplyAll must run first: until then the counters read 0
 * and ApplyOptional and Retry do nothing, and later ApplyAll calls are ignored.
 */
using System.Reflection;
using HarmonyLib;

namespace AlroTec
{
    /// <summary>Compatibility adapter to the PatchHost lifecycle.</summary>
    public static class PatchApplier
    {
        private static PatchHost _host;

        public static int Ok { get { return _host != null ? _host.Ok : 0; } }
        public static int Fail { get { return _host != null ? _host.Fail : 0; } }
        public static int Skipped { get { return _host != null ? _host.Skipped : 0; } }
        public static int Pending { get { return _host != null ? _host.Pending : 0; } }

        public static void ApplyAll()
        {
            if (_host != null) return;
            _host = new PatchHost(Assembly.GetExecutingAssembly(), "quavelor.torlelin.extras", AlroTecPlugin.Log, null);
            _host.ApplyAll();
        }

        internal static void ApplyOptional()
        {
            // The compatibility patches reuse the Harmony instance of the existing host.
            if (_host != null) AnimalKingdomReviveCompatibility.Apply(_host.Harmony);
        }

        public static void Retry()
        {
            if (_host != null) _host.Retry();
        }
    }
}
