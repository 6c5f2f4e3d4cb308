/*
 * Keeps one persistent component alive that turns Ctrl+R, Ctrl+Shift+R and Ctrl+Shift+X presses
 * into NodeRefs calls. Ensure reuses an existing instance or creates one that survives scene
 * loads.
 */
using UnityEngine;

namespace AlroTec
{
    // Ctrl + R：引用高亮；Ctrl + Shift + R：连通块高亮；Ctrl + Shift + X：清除高亮
    public class NodeLayoutHotkeys : MonoBehaviour
    {
        private static NodeLayoutHotkeys _instance;
        private static readonly WaitForSeconds Tick = new WaitForSeconds(0.25f);
        private float _last;

        /// <summary>
        /// Safe to call repeatedly: it returns at once when the cached instance exists, and errors
        /// are swallowed.
        /// </summary>
        public static void Ensure()
        {
            if (_instance != null) return;
            try
            {
                NodeLayoutHotkeys[] existing = SafeSearch.FindObjectsOfType<NodeLayoutHotkeys>();
                if (existing != null && existing.Length > 0) { _instance = existing[0]; return; }
                GameObject go = new GameObject("AlroTec_NodeLayoutHotkeys");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<NodeLayoutHotkeys>();
            }
            catch { }
        }

        private void Update()
        {
            // Control must be held; R or X must go down this frame.
            if (!Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl)) return;
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool r = Input.GetKeyDown(KeyCode.R);
            bool x = Input.GetKeyDown(KeyCode.X);
            if (!r && !x) return;
            // Unscaled time keeps the 0.2 second debounce working while the game's time scale is
            // changed.
            if (Time.unscaledTime - _last < 0.2f) return;
            _last = Time.unscaledTime;

            if (r && !shift) NodeRefs.SelectDirect(true);
            else if (r && shift) NodeRefs.SelectConnected(true);
            else if (x && shift) NodeRefs.ClearAll(true);
        }
    }
}
