/*
 * Watches the ability menu UI and writes diagnostic log lines about it. Ensure creates one watcher
 * on an object that survives scene loads. Its Update polls every half second of unscaled time and
 * treats the presence of "New Ability" or "Abilities" as being inside the menu. On each entry it
 * logs a snapshot of named menu objects through Dump, and while inside it warns once per visit
 * when EditMenu or DeleteMenu is found active, adding EditMenu's text via LogText. Every lookup is
 * by GameObject.Find name, and each helper swallows its own exceptions.
 */
using System;
using System.Text;
using UnityEngine;

namespace AlroTec
{
    public class AcUiWatch : MonoBehaviour
    {
        /// <summary>
        /// Single instance made by Ensure; the null check there stops repeated calls from adding
        /// more watchers.
        /// </summary>
        private static AcUiWatch _instance;
        /// <summary>
        /// Unscaled time at which Update may next poll; it starts at 0, so the first frame polls.
        /// </summary>
        private float _next;
        /// <summary>
        /// Detects the transition into the menu. The two report flags below limit each warning to
        /// once per menu visit and are cleared on entry.
        /// </summary>
        private bool _wasInAbilityMenu;
        private bool _reportedEditMenu;
        private bool _reportedDeleteMenu;

        public static void Ensure()
        {
            if (_instance != null)
                return;
            try
            {
                var go = new GameObject("AlroTec_AcUiWatch");
                // Keeps the watcher alive across scene loads, so it is not torn down with the
                // scene that called Ensure.
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<AcUiWatch>();
            }
            catch { }
        }

        private void Update()
        {
            // Until the plugin logger exists there is nothing to write to, so polling is skipped
            // entirely.
            if (AlroTecPlugin.Log == null) return;
            if (Time.unscaledTime < _next) return;
            // Unscaled time keeps the half-second interval working even when the game's time scale
            // is 0 or slowed.
            _next = Time.unscaledTime + 0.5f;

            try
            {
                // 技能菜单已打开的信号 = “New Ability” 或 “Abilities” 存在。
                bool inAbilityMenu = GameObject.Find("New Ability") != null || GameObject.Find("Abilities") != null;

                // The snapshot is taken only on the frame of entry. Leaving the menu clears the
                // flag, so the next entry snapshots again.
                if (inAbilityMenu && !_wasInAbilityMenu)
                {
                    _wasInAbilityMenu = true;
                    _reportedEditMenu = false;
                    _reportedDeleteMenu = false;
                    AlroTecPlugin.Log.LogInfo("[AcUiWatch] 进入技能菜单。现场：");
                    Dump("Ability", "Ability");
                    Dump("New Ability", "New Ability");
                    Dump("EditMenu", "EditMenu");
                    Dump("DeleteMenu", "DeleteMenu");
                    Dump("FuckingDeleteButton", "FuckingDeleteButton");
                    Dump("Abilites", "Abilites");
                    Dump("ScrollUP", "ScrollUP");
                    Dump("ScrollDOWN", "ScrollDOWN");
                    Dump("Back", "Back");
                    Dump("Guides", "Guides");
                }
                else if (!inAbilityMenu)
                    _wasInAbilityMenu = false;

                if (!inAbilityMenu) return;

                GameObject edit = GameObject.Find("EditMenu");
                // Reported once until the menu is left and re-entered, even if EditMenu toggles
                // several times in between.
                if (edit != null && edit.activeInHierarchy && !_reportedEditMenu)
                {
                    _reportedEditMenu = true;
                    AlroTecPlugin.Log.LogWarning("[AcUiWatch] ★ EditMenu 自己变成激活了（没人点技能）—— 说明 MoveMenu(scene) 被意外调用。现场：");
                    Dump("EditMenu", "EditMenu");
                    Dump("EditMenuText", "EditMenuText");
                    Dump("EditButton", "EditButton");
                    Dump("FuckingDeleteButton", "FuckingDeleteButton");
                    LogText("EditMenuText");
                }

                GameObject del = GameObject.Find("DeleteMenu");
                if (del != null && del.activeInHierarchy && !_reportedDeleteMenu)
                {
                    _reportedDeleteMenu = true;
                    AlroTecPlugin.Log.LogWarning("[AcUiWatch] ★ DeleteMenu 变成激活了 —— 删除确认框被弹出来。");
                }
            }
            catch (Exception ex)
            {
                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogWarning("[AcUiWatch] 出错: " + ex.Message);
            }
        }

        private static void Dump(string label, string goName)
        {
            try
            {
                GameObject g = GameObject.Find(goName);
                // GameObject.Find skips inactive objects, so an object that exists but is inactive
                // is logged as not found.
                if (g == null) { AlroTecPlugin.Log.LogInfo("   " + label + " = 找不到"); return; }
                var sb = new StringBuilder();
                sb.Append("   ").Append(label).Append(" = 存在, activeSelf=").Append(g.activeSelf)
                  .Append(", activeInHierarchy=").Append(g.activeInHierarchy);
                Transform p = g.transform.parent;
                if (p != null) sb.Append(", 父=").Append(p.name);
                AlroTecPlugin.Log.LogInfo(sb.ToString());
            }
            catch { }
        }

        private static void LogText(string goName)
        {
            try
            {
                GameObject g = GameObject.Find(goName);
                if (g == null) return;
                // The true argument lets the search include inactive children when looking for the
                // text component.
                TMPro.TMP_Text t = g.GetComponentInChildren<TMPro.TMP_Text>(true);
                if (t != null) AlroTecPlugin.Log.LogInfo("   " + goName + " 文字 = \"" + t.text + "\"");
            }
            catch { }
        }
    }
}
