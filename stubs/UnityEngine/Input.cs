// Stand-in for Unity's input, key codes and math helpers. The host sets the held keys and the
// axes of the coming frames; Down and Up are one frame's changes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Values run from 0 in listed order, unlike Unity's KeyCode, whose letter keys take their
    /// lowercase ASCII codes.
    /// </summary>
    public enum KeyCode
    {
        None,
        E,
        LeftShift,
        RightShift,
        Return,
        KeypadEnter,
        Delete,
        UpArrow,
        DownArrow,
        JoystickButton0,
        JoystickButton1,
        JoystickButton2,
        JoystickButton3,
        JoystickButton4,
        JoystickButton5,
        JoystickButton6,
        JoystickButton7,
        JoystickButton8,
        JoystickButton9,
        JoystickButton10,
        JoystickButton11,
        JoystickButton12,
        JoystickButton13,
        JoystickButton14,
        JoystickButton15,
        JoystickButton16,
        JoystickButton17,
        JoystickButton18,
        JoystickButton19,
    }

    public static class Input
    {
        private static HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> previous = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> next = new HashSet<KeyCode>();
        private static Dictionary<string, float> axes = new Dictionary<string, float>();
        private static Dictionary<string, float> nextAxes = new Dictionary<string, float>();

        /// <summary>The keys held from the next frame on, until set again.</summary>
        public static void SetKeys(params KeyCode[] keys)
        {
            next.Clear();
            next.UnionWith(keys);
        }

        /// <summary>An axis value for the next frame only, as a mouse's movement.</summary>
        public static void SetAxis(string axis, float value) => nextAxes[axis] = value;

        internal static void NextFrame()
        {
            previous = held;
            held = new HashSet<KeyCode>(next);
            axes = nextAxes;
            nextAxes = new Dictionary<string, float>();
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !previous.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !held.Contains(key) && previous.Contains(key);
        public static bool anyKeyDown => held.Any(key => !previous.Contains(key));
        /// <summary>
        /// Any unset axis gives 0 in this stub, unlike Unity, which throws for an axis name its
        /// input manager does not define.
        /// </summary>
        public static float GetAxis(string axis) => axes.TryGetValue(axis, out float value) ? value : 0f;
    }

    public static class Mathf
    {
        public static float Abs(float value) => Math.Abs(value);
        public static float Sign(float value) => value >= 0f ? 1f : -1f;
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
    }
}
