/*
 * Holds the effect lab's constant labels and speed table, and builds once the shared textures,
 * font and IMGUI styles its windows draw with. Build reads GUI.skin, so it must run inside an
 * OnGUI call. It returns at once when Ready is set, and Ready is set only at its end, so a throw
 * partway leaves the build to run again on the next call. Textures and the font are marked
 * HideAndDontSave, which keeps Resources.UnloadUnusedAssets from freeing them.
 */
using UnityEngine;
namespace AlroTec
{
    public static class LabX
    {
        public const string Title = "TORLELIN Effect Lab";
        public static readonly string[] Tabs = { "Effects", "Particles", "Projectiles", "Explosions", "Weapons" };
        /// <summary>
        /// Speeds and SpeedNames are paired by index, and each holds five entries.
        /// </summary>
        public static readonly float[] Speeds = { 0f, 0.05f, 0.15f, 0.35f, 1f };
        public static readonly string[] SpeedNames = { "暂停", "1/20", "慢", "较慢", "正常" };
    }

    internal static class LabStyle
    {
        public static bool Ready;
        /// <summary>
        /// These are 1x1 solid-colour textures used as style backgrounds.
        /// </summary>
        public static Texture2D White, Dark, Panel, Row, RowOn, Accent;
        public static GUIStyle Win, Header, Label, Small, Btn, BtnOn, Tab, TabOn, Box, Field;
        public static GUIStyle Title;
        public static GUIStyle Toggle;
        public static Font Font;
        public static void Build()
        {
            if (Ready) return;
            White = Tex(1, 1, Color.white);
            Dark = Tex(1, 1, new Color(0.055f, 0.07f, 0.095f, 0.99f));
            Panel = Tex(1, 1, new Color(0.085f, 0.11f, 0.145f, 1f));
            Row = Tex(1, 1, new Color(0.13f, 0.17f, 0.21f, 1f));
            RowOn = Tex(1, 1, new Color(0.12f, 0.32f, 0.37f, 1f));
            Accent = Tex(1, 1, new Color(0.20f, 0.48f, 0.55f, 1f));
            // The skin font stays in use if no listed OS font can be created or if the call
            // throws.
            Font = GUI.skin.font;
            try
            {
                // Tries the listed OS font names in order, at size 16. The listed fonts cover CJK
                // characters, which some of the lab's labels use.
                Font f = Font.CreateDynamicFontFromOSFont(new string[]
                { "Microsoft YaHei", "SimHei", "Noto Sans CJK SC", "Arial Unicode MS" }, 16);
                if (f != null) { f.hideFlags = HideFlags.HideAndDontSave; Font = f; }
            }
            catch (System.Exception e) { EffectObjectX.Warn("Editor font fallback: " + e.Message); }
            Win = new GUIStyle(GUI.skin.box);
            Win.normal.background = Dark;
            Win.normal.textColor = Color.white;
            Win.padding = new RectOffset(8, 8, 8, 8);
            Title = new GUIStyle(GUI.skin.label);
            Title.fontSize = 16;
            Title.fontStyle = FontStyle.Bold;
            Title.normal.textColor = new Color(0.63f, 0.90f, 0.91f);
            Header = new GUIStyle(GUI.skin.label);
            Header.fontSize = 13;
            Header.fontStyle = FontStyle.Bold;
            Header.normal.textColor = new Color(0.85f, 0.90f, 1f);
            Label = new GUIStyle(GUI.skin.label);
            Label.fontSize = 12;
            Label.normal.textColor = new Color(0.85f, 0.87f, 0.92f);
            Small = new GUIStyle(GUI.skin.label);
            Small.fontSize = 12;
            Small.normal.textColor = new Color(0.7f, 0.76f, 0.81f);
            Btn = new GUIStyle(GUI.skin.button);
            Btn.normal.background = Row;
            Btn.hover.background = RowOn;
            Btn.active.background = Accent;
            Btn.normal.textColor = new Color(0.86f, 0.88f, 0.93f);
            Btn.hover.textColor = Color.white;
            Btn.fontSize = 12;
            Btn.padding = new RectOffset(6, 6, 3, 3);
            // BtnOn, Tab and TabOn are cloned from Btn here, so they take its 12-point size,
            // padding and backgrounds before the later changes.
            BtnOn = new GUIStyle(Btn);
            BtnOn.normal.background = RowOn;
            BtnOn.normal.textColor = Color.white;
            Tab = new GUIStyle(Btn);
            Tab.fontSize = 12;
            TabOn = new GUIStyle(Btn);
            TabOn.normal.background = RowOn;
            TabOn.normal.textColor = Color.white;
            TabOn.fontStyle = FontStyle.Bold;
            Box = new GUIStyle(GUI.skin.box);
            Box.normal.background = Panel;
            Box.normal.textColor = Color.white;
            Field = new GUIStyle(GUI.skin.textField);
            Field.fontSize = 12;
            Field.normal.textColor = Color.white;
            Field.normal.background = Row;
            Field.focused.background = RowOn;
            Field.focused.textColor = Color.white;
            Field.padding = new RectOffset(5, 5, 1, 1);
            Box.padding = new RectOffset(9, 9, 9, 9);
            Toggle = new GUIStyle(GUI.skin.toggle);
            Toggle.fontSize = 13;
            Toggle.normal.textColor = Label.normal.textColor;
            // Later sizes override the earlier ones: Label, Field and the button and tab styles
            // end at 13, Header ends at 14, and Small stays at 12.
            Label.fontSize = Field.fontSize = Btn.fontSize = BtnOn.fontSize =
                Tab.fontSize = TabOn.fontSize = 13;
            Header.fontSize = 14;
            GUIStyle[] all = { Win, Header, Label, Small, Btn, BtnOn, Tab, TabOn, Box, Field, Title, Toggle };
            // Every style in the list gets the chosen font, including Toggle and Title.
            for (int i = 0; i < all.Length; i++) all[i].font = Font;
            GUIStyle[] block = { Title, Header, Label, Small };
            // The four text styles drop padding, content offset and fixed size and anchor
            // upper-left, so they lay out flush.
            for (int i = 0; i < block.Length; i++)
            { GUIStyle s = block[i]; s.padding = new RectOffset(0, 0, 0, 0);
              s.contentOffset = Vector2.zero; s.fixedHeight = s.fixedWidth = 0; s.alignment = TextAnchor.UpperLeft; }
            // Toggle buttons are normally drawn by their on/off styles, not by Btn.normal,
            // so the highlight must be cloned rather than expected to come for free.
            GUIStyleState pressed = Btn.onNormal, on = BtnOn.onNormal;
            Tab.onNormal.background = TabOn.onNormal.background = RowOn;
            // pressed and on are the onNormal states of Btn and BtnOn, so assigning to them
            // changes those styles directly.
            on.background = pressed.background = RowOn;
            Tab.onNormal.textColor = TabOn.onNormal.textColor = Color.white;
            on.textColor = pressed.textColor = Color.white;
            Small.wordWrap = true;
            Ready = true;
        }
        static Texture2D Tex(int w, int h, Color c)
        {
            // Fills every pixel with one colour and uploads it with Apply, without mipmaps.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            var px = new Color[w * h];
            for (int i = 0; i < px.Length; i++) px[i] = c;
            t.SetPixels(px);
            t.Apply();
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }
    }
}
