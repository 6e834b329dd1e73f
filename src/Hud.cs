/*
 * Draws the mod's immediate-mode GUI every frame from static text owned by NetSync, World,
 * Inspect, Updater and Cfg, and a null or empty string hides its element. Warning boxes stack at
 * fixed pixel offsets from the top, centred messages sit at fractions of the screen height, and
 * update notices go to the top right.
 */
using System;
using UnityEngine;

namespace SkyfallIsles
{
    public class Hud : MonoBehaviour
    {
        GUIStyle _warn, _big, _small, _warnText, _mid;

        /// <summary>
        /// Styles are built once, lazily from OnGUI, because GUI.skin can only be read there. A
        /// non-null _warn marks the whole set as ready.
        /// </summary>
        void Ensure()
        {
            if (_warn != null) return;
            _warn = new GUIStyle(GUI.skin.box) { fontSize = 18, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            _warn.normal.textColor = Color.black;
            // A 1x1 slightly transparent yellow texture is stretched by GUI.Box to serve as the
            // warning background.
            var bg = new Texture2D(1, 1);
            bg.SetPixel(0, 0, new Color(1f, 0.85f, 0.1f, 0.92f));
            bg.Apply();
            _warn.normal.background = bg;

            _big = new GUIStyle(GUI.skin.label) { fontSize = 30, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            _big.normal.textColor = new Color(1f, 0.95f, 0.85f);

            _warnText = new GUIStyle(GUI.skin.label) { fontSize = 17, wordWrap = true };
            _warnText.normal.textColor = Color.black;

            _mid = new GUIStyle(GUI.skin.label) { fontSize = 22, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            _mid.normal.textColor = new Color(1f, 0.97f, 0.9f);

            _small = new GUIStyle(GUI.skin.label) { fontSize = 14 };
            _small.normal.textColor = Color.white;
        }

        void OnGUI()
        {
            Ensure();
            float w = Screen.width;

            if (!string.IsNullOrEmpty(NetSync.VersionWarning))
            {
                GUI.Box(new Rect(w * 0.2f, 8, w * 0.6f, 40), "Skyfall Isles: " + NetSync.VersionWarning, _warn);
            }
            if (!string.IsNullOrEmpty(World.ConflictText))
            {
                GUI.Box(new Rect(w * 0.15f, 52, w * 0.7f, 46), "Skyfall Isles: " + World.ConflictText, _warn);
            }
            if (!string.IsNullOrEmpty(World.GustText))
            {
                Shadow(new Rect(0, Screen.height * 0.22f, w, 50), World.GustText, _big);
            }
            if (!string.IsNullOrEmpty(World.ChainText))
            {
                Shadow(new Rect(0, Screen.height * 0.62f, w, 50), World.ChainText, _big);
            }
            // Inspect text is never cleared; it simply stops showing once Time.time passes
            // Inspect.TextUntil.
            if (Time.time < Inspect.TextUntil)
            {
                Shadow(new Rect(0, Screen.height * 0.7f, w, 40), Inspect.Text, _mid);
            }
            if (!string.IsNullOrEmpty(World.HintText))
            {
                Shadow(new Rect(0, Screen.height * 0.78f, w, 40), World.HintText, _mid);
            }
            if (!string.IsNullOrEmpty(World.RescueText))
            {
                Shadow(new Rect(0, Screen.height * 0.3f, w, 50), World.RescueText, _big);
            }
            DrawUpdate(w);

            if (Cfg.ShowHud != null && Cfg.ShowHud.Value && World.Instance != null)
            {
                Shadow(new Rect(10, 54, w - 20, 24), World.Instance.DebugLine(), _small);
            }
        }

        void DrawUpdate(float w)
        {
            // In the menu, the update notice gets buttons to open the page or dismiss it.
            // Otherwise it is a single shadowed line.
            if (Updater.Status == Updater.State.Available && Updater.InMenu())
            {
                var r = new Rect(w - 430, 20, 410, 120);
                GUI.Box(r, "", _warn);
                GUI.Label(new Rect(r.x + 12, r.y + 8, r.width - 24, 50), "浮空群岛 Skyfall Isles 有新版本 " + Updater.Latest
                          + "（当前 " + NetSync.ThisVersion + "）", _warnText);
                GUI.Label(new Rect(r.x + 12, r.y + 40, r.width - 24, 26), "可在雷霆商店或 QQ 群 100000000 下载", _warnText);
                if (GUI.Button(new Rect(r.x + 12, r.y + 70, 180, 40), "打开下载页")) Updater.OpenPage();
                if (GUI.Button(new Rect(r.x + 218, r.y + 70, 180, 40), "知道了")) Updater.Dismiss();
            }
            else if (Updater.Status == Updater.State.Available)
            {
                Shadow(new Rect(w - 520, 10, 510, 24), "浮空群岛有新版本 " + Updater.Latest
                    + "，请到雷霆商店或 QQ 群 100000000 下载", _small);
            }
        }

        /// <summary>
        /// Styles are shared objects, so the text colour is switched to translucent black for the
        /// shadow drawn 2 pixels off, then restored before the real label. Without the restore,
        /// every later label using that style would draw black.
        /// </summary>
        static void Shadow(Rect r, string text, GUIStyle st)
        {
            var c = st.normal.textColor;
            st.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
            GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), text, st);
            st.normal.textColor = c;
            GUI.Label(r, text, st);
        }
    }
}
