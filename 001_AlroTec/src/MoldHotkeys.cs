/*
 * Keeps one persistent component that polls the keyboard each frame to inspect or empty MoldVault.
 * Ensure reuses an existing instance or creates one on a DontDestroyOnLoad object, swallowing any
 * error. Ctrl+Shift+M clears the vault and logs how many copies were destroyed. Ctrl+M logs every
 * stored name with the limit.
 */
using UnityEngine;

namespace AlroTec
{
    public class MoldHotkeys : MonoBehaviour
    {
        private static MoldHotkeys _instance;
        /// <summary>
        /// Starting at -99 means the first press is never debounced. Each action then ignores
        /// repeats within 0.4 unscaled seconds.
        /// </summary>
        private float _lastList = -99f, _lastClear = -99f;

        public static void Ensure()
        {
            if (_instance != null) return;
            try
            {
                MoldHotkeys[] found = SafeSearch.FindObjectsOfType<MoldHotkeys>();
                if (found != null && found.Length > 0) { _instance = found[0]; return; }
                GameObject go = new GameObject("AlroTec_MoldHotkeys");
                Object.DontDestroyOnLoad(go);
                _instance = go.AddComponent<MoldHotkeys>();
            }
            catch { }
        }

        void Update()
        {
            if (AlroTecPlugin.Log == null) return;
            bool ctrl = Input.GetKey(KeyCode.LeftControl);
            bool shift = Input.GetKey(KeyCode.LeftShift);
            // The Shift combination is checked first and returns, so Ctrl+Shift+M doesn't also
            // list the names.
            if (ctrl && shift && Input.GetKeyDown(KeyCode.M))
            {
                if (Time.unscaledTime - _lastClear < 0.4f) return;
                _lastClear = Time.unscaledTime;
                int n = MoldVault.Clear();
                AlroTecPlugin.Log.LogInfo("(Mold) 模具库已清空，销毁了 " + n.ToString() + " 个隐藏副本。");
                return;
            }
            if (ctrl && Input.GetKeyDown(KeyCode.M))
            {
                if (Time.unscaledTime - _lastList < 0.4f) return;
                _lastList = Time.unscaledTime;
                string[] names = MoldVault.Names();
                AlroTecPlugin.Log.LogInfo("(Mold) 模具库里有 " + names.Length.ToString() + " 个（上限 " + MoldVault.MaxMolds.ToString() + "）：");
                if (names.Length == 0) AlroTecPlugin.Log.LogInfo("(Mold)    （空）");
                else for (int i = 0; i < names.Length; i++) AlroTecPlugin.Log.LogInfo("(Mold)    " + (i + 1).ToString() + ". " + names[i]);
            }
        }
    }
}
