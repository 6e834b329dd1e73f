/*
 * Stand-in for the game engine's keyboard input, both the legacy Input class and the newer input
 * system's Keyboard, written for this project. The host presses a key with Input.Press; both
 * forms then report it as pressed this frame until the frame loop calls Input.EndFrame.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { None, Escape, Return, Space, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public static class Input
    {
        static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
        /// <summary>Stand-in only: the key counts as pressed until the end of the next frame.</summary>
        public static void Press(KeyCode key) => _down.Add(key);
        /// <summary>Stand-in only: the frame loop calls this after the frame's scripts and GUI.</summary>
        public static void EndFrame() => _down.Clear();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        readonly KeyCode _key;
        internal KeyControl(KeyCode key) { _key = key; }
        public bool wasPressedThisFrame => Input.GetKeyDown(_key);
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public class Keyboard
    {
        /// <summary>The host may set null to act as a machine without the newer input system.</summary>
        public static Keyboard current { get; set; } = new Keyboard();
        public KeyControl f8Key { get; } = new KeyControl(KeyCode.F8);
    }
}
