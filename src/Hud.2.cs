/*
 * Draws the mod's on-screen overlay on every IMGUI pass: yellow warning boxes for
 * NetSync.VersionWarning and World.ConflictText, centred banners for gust, rescue and chain
 * messages, an update notice, and an optional debug line. Each element is drawn only while its
 * string is non-empty or its state matches, so other systems show or hide it just by setting or
 * clearing that value. Styles are built lazily on the first OnGUI call, because GUI.skin can only
 * be read inside GUI callbacks.
 */
using UnityEngine;

namespace SkyfallIsles
{
    // Small on-screen UI: a version-mismatch bar you cannot miss, a wind-gust bar,
    // a chain-formation bar, and a debug readout. Pure IMGUI, no assets needed.
    public class Hud : MonoBehaviour
    {
        private GUIStyle _warn, _big, _small, _warnText;
        /// <summary>
        /// Only _warn being non-null marks the styles as built, so any new style must be created
        /// inside this same block. The yellow background is a 1x1 texture that the box style
        /// stretches to fill the rect.
        /// </summary>
        private void Ensure()
        {
            if (_warn != null) return;
            _warn = new GUIStyle(GUI.skin.box) { fontSize = 18, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            _warn.normal.textColor = Color.black;
            var bg = new Texture2D(1, 1); bg.SetPixel(0, 0, new Color(1f, 0.85f, 0.1f, 0.92f)); bg.Apply();
            _warn.normal.background = bg;
            _big = new GUIStyle(GUI.skin.label) { fontSize = 30, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            _big.normal.textColor = new Color(1f, 0.95f, 0.85f);
            _warnText = new GUIStyle(GUI.skin.label) { fontSize = 17, wordWrap = true };
            _warnText.normal.textColor = Color.black;
            _small = new GUIStyle(GUI.skin.label) { fontSize = 14 };
            _small.normal.textColor = Color.white;
        }

        void OnGUI()
        {
            Ensure();
            // Box positions are fractions of the screen width, so they stay centred. At 1920 px
            // the version box spans x 384 to 1536.
            float w = Screen.width;
            if (!string.IsNullOrEmpty(NetSync.VersionWarning))
                GUI.Box(new Rect(w * 0.2f, 8f, w * 0.6f, 40f), "Skyfall Isles: " + NetSync.VersionWarning, _warn);
            if (!string.IsNullOrEmpty(World.ConflictText))
                GUI.Box(new Rect(w * 0.15f, 52f, w * 0.7f, 46f), "Skyfall Isles: " + World.ConflictText, _warn);
            // Gust, rescue and chain banners sit at 22%, 30% and 62% of screen height. Each rect
            // spans the full width so that the centred style centres the text.
            if (!string.IsNullOrEmpty(World.GustText)) Shadow(new Rect(0f, Screen.height * 0.22f, w, 50f), World.GustText, _big);
            if (!string.IsNullOrEmpty(World.ChainText)) Shadow(new Rect(0f, Screen.height * 0.62f, w, 50f), World.ChainText, _big);
            if (!string.IsNullOrEmpty(World.RescueText)) Shadow(new Rect(0f, Screen.height * 0.30f, w, 50f), World.RescueText, _big);
            DrawUpdate(w);
            // The null checks let OnGUI run before the config entry or the world exists.
            if (Cfg.ShowHud != null && Cfg.ShowHud.Value && World.Instance != null)
                Shadow(new Rect(10f, 54f, w - 20f, 24f), World.Instance.DebugLine(), _small);
        }

        private void DrawUpdate(float w)
        {
            // The same update notice has two forms: a large box with buttons only while
            // Updater.InMenu() is true, otherwise a single shadowed line at the top right.
            var st = Updater.Status;
            if (st == Updater.State.Available && Updater.InMenu())
            {
                // big and impossible to miss — and only while sitting in the menu,
                // so it never covers a player mid-climb
                Rect box = new Rect(w - 430f, 20f, 410f, 120f);
                GUI.Box(box, "", _warn);
                GUI.Label(new Rect(box.x + 12f, box.y + 8f, box.width - 24f, 50f),
                    "浮空群岛 Skyfall Isles 有新版本 " + Updater.Latest + "（当前 0.1.21）", _warnText);
                GUI.Label(new Rect(box.x + 12f, box.y + 40f, box.width - 24f, 26f),
                    "可在雷霆商店或 QQ 群 123456789 下载", _warnText);
                // GUI.Button returns true only during the click event. Opening the page and
                // dismissing the notice are left to Updater.
                if (GUI.Button(new Rect(box.x + 12f, box.y + 70f, 180f, 40f), "打开下载页")) Updater.OpenPage();
                if (GUI.Button(new Rect(box.x + 218f, box.y + 70f, 180f, 40f), "知道了")) Updater.Dismiss();
            }
            else if (st == Updater.State.Available)
            {
                Shadow(new Rect(w - 520f, 10f, 510f, 24f), "浮空群岛有新版本 " + Updater.Latest + "，请到雷霆商店或 QQ 群 123456789 下载", _small);
            }
        }

        private static void Shadow(Rect r, string text, GUIStyle st)
        {
            // The style is shared across calls, so its colour is switched to translucent black for
            // a copy offset 2 px down and right. It is then restored before the real text is drawn
            // on top, or every later label using this style would come out black.
            var c = st.normal.textColor;
            st.normal.textColor = new Color(0, 0, 0, 0.8f);
            GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), text, st);
            st.normal.textColor = c;
            GUI.Label(r, text, st);
        }
    }
}
