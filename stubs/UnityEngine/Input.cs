// Stand-in for Unity's Time, Input and KeyCode: the host (the example) advances time and says which keys are held.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        PageUp,
        PageDown,
        RightShift,
        LeftShift,
        RightControl,
        LeftControl,
        RightAlt,
        LeftAlt,
        Mouse0,
        Mouse1,
        Mouse2
    }

    public static class Time
    {
        public static float unscaledTime { get; set; }

        public static float deltaTime { get; set; }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key)
        {
            return s_held.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return s_down.Contains(key);
        }

        public static bool GetMouseButton(int button)
        {
            return s_held.Contains(KeyCode.Mouse0 + button);
        }

        public static void ResetInputAxes()
        {
            s_held.Clear();
            s_down.Clear();
        }

        // Host side: a key goes down (down for this frame only) or up.
        public static void SetKey(KeyCode key, bool held)
        {
            if (held && s_held.Add(key))
            {
                s_down.Add(key);
            }
            else if (!held)
            {
                s_held.Remove(key);
            }
        }

        // Host side: the frame is over.
        public static void NextFrame()
        {
            s_down.Clear();
        }
    }
}
