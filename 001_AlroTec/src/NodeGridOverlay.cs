/*
 * Draws faint full-screen grid lines over the node editor with IMGUI. The lines line up with the
 * node layer's on-screen origin and are spaced by NodeGrid.CellX/CellY times the parent Canvas
 * scale factor. Update checks at most twice a second whether the editor objects exist. OnGUI draws
 * only when Show is on and that check passed. Ensure creates the one component or adopts an
 * existing one.
 */
using UnityEngine;
using HarmonyLib;
using IDK;

namespace AlroTec
{
    /// 在节点编辑界面补一层细格线：
    /// 自己 OnGUI 画竖/横排细线，按 Ctrl+G 切换，
    /// 格子跟着 Ctrl+F9 的 S/M/L 档走。
    public class NodeGridOverlay : MonoBehaviour
    {
        /// <summary>
        /// Shared by Ensure. It is adopted from the scene when a component already exists, so a
        /// second one is not created.
        /// </summary>
        private static NodeGridOverlay _instance;

        public static bool Show = false;   // 开关状态（Ctrl+G 切换）

        Transform _nodeLayer;
        bool _inEditor;
        /// <summary>
        /// Next unscaled time at which Update may search the scene again, so GameObject.Find runs
        /// at most twice per second.
        /// </summary>
        float _nextCheck;

        public static void Ensure()
        {
            if (_instance != null) return;
            // 优先接管场景里已有的实例。
            try {
                // Any exception leaves _instance null, so the next Ensure call simply tries again.
                NodeGridOverlay[] found = SafeSearch.FindObjectsOfType<NodeGridOverlay>();
                if (found != null && found.Length > 0) { _instance = found[0]; return; }
                GameObject go = new GameObject("AlroTec_GridOverlay");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _instance = go.AddComponent<NodeGridOverlay>();
            } catch { }
        }

        public static void Toggle()
        {
            Show = !Show;
            if (AlroTecPlugin.Log != null)
                AlroTecPlugin.Log.LogInfo("(Grid) 网格线显示 = " + (Show ? "开" : "关"));
        }

        void Update()
        {
            if (Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + 0.5f;
            try
            {
                GameObject layer = GameObject.Find("nodesScaler");
                _nodeLayer = layer != null ? layer.transform : null;
                // The editor counts as open only while both the node layer and the save button are
                // found by name.
                _inEditor = _nodeLayer != null && GameObject.Find("AbilitySaveButton") != null;
            }
            catch { _nodeLayer = null; _inEditor = false; }
        }

        void OnGUI()
        {
            if (!Show) return;
            if (!_inEditor) return;
            if (_nodeLayer == null) return;

            // 只在 Repaint 事件时画
            if (Event.current == null || Event.current.type != EventType.Repaint) return;

            try
            {
                Camera cam = Camera.main;
                if (cam == null) return;
                float cellX = NodeGrid.CellX;
                float cellY = NodeGrid.CellY;

                // nodesScaler 世界原点 ↔ 屏幕点；格子跟着缩放面板（Canvas）的 scaleFactor 放大到屏幕像素
                Canvas canvas = _nodeLayer.GetComponentInParent<Canvas>();
                // A missing Canvas or a non-positive scale factor falls back to 1, so the spacing
                // then equals the raw cell size.
                float scale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;

                Vector2 origin = cam.WorldToScreenPoint(_nodeLayer.position);
                if (float.IsNaN(origin.x) || Mathf.Abs(origin.x) > 100000f) return;

                float ox = origin.x;
                // GUI coordinates have y pointing down, so the screen-space y is flipped.
                float oy = Screen.height - origin.y;
                float stepX = cellX * scale;
                float stepY = cellY * scale;
                if (stepX < 8f || stepY < 8f) return;                       // 防退化

                // Two extra lines cover the partial cells at both edges. Example: 1920 px wide
                // with step 510 gives ceil(3.76)+2 = 6 columns; above 400 in either direction
                // nothing is drawn.
                int cols = Mathf.CeilToInt(Screen.width / stepX) + 2;       // 安全上限
                int rows = Mathf.CeilToInt(Screen.height / stepY) + 2;
                if (cols > 400 || rows > 400) return;

                int oldDepth = GUI.depth;
                Color oldColor = GUI.color;
                // A larger GUI.depth places these lines behind IMGUI drawn with a lower depth.
                GUI.depth = 1000;                                           // 画在其他 IMGUI 下面
                GUI.color = new Color(1f, 1f, 1f, 0.07f);

                // Moves the first line to the origin's column at or left of the screen edge.
                // Example: origin x 700 and step 510 give 700 % 510 = 190, then 190 − 510 = −320,
                // so lines fall at −320, 190, 700 and so on. A negative remainder is kept as it
                // is.
                float x0 = ox % stepX; if (x0 > 0) x0 -= stepX;             // 从屏幕左缘算起
                for (int c = 0; c < cols; c++)
                    GUI.DrawTexture(new Rect(x0 + c * stepX, 0f, 1f, Screen.height), Texture2D.whiteTexture);

                float y0 = oy % stepY; if (y0 > 0) y0 -= stepY;
                for (int r = 0; r < rows; r++)
                    GUI.DrawTexture(new Rect(0f, y0 + r * stepY, Screen.width, 1f), Texture2D.whiteTexture);

                // Restores the GUI state so other OnGUI code is not tinted or re-layered.
                GUI.color = oldColor;
                GUI.depth = oldDepth;
            }
            catch { }
        }
    }
}
