// Stand-in only, no Unity counterpart: the start's and the tests' input driver. It sets keys, mouse
// buttons and movement for the coming frame; Engine.Step calls EndFrame at the end of each
// frame, which clears the frame's flags, lets go of one-frame presses and zeroes movement and scroll.
using System;

namespace UnityEngine.InputSystem
{
    public static class InputState
    {
        /// Presses the key for the next frame: down and pressed in it, released the frame after.
        public static void Press(Key key) => Keyboard.current[key].Set(true, true);

        /// Holds the key down, or lets it go.
        public static void SetDown(Key key, bool down) => Keyboard.current[key].Set(down, false);

        /// Presses a mouse button (0 left, 1 right, 2 middle) for the next frame.
        public static void PressMouse(int button) => Mouse.current.Button(button).Set(true, true);

        public static void SetMouseDown(int button, bool down) => Mouse.current.Button(button).Set(down, false);

        /// Moves the mouse by the pixels over the next frame; moves before one frame add up.
        public static void MoveMouse(Vector2 delta) => Mouse.current.delta.m_Value += delta;

        /// A key by its Input System name, any case ("E", "digit1", "Enter", "LeftShift"); a lone
        /// digit names its digit key.
        public static bool TryParseKey(string name, out Key key)
        {
            key = Key.None;
            name = name?.Trim();
            if (string.IsNullOrEmpty(name))
                return false;
            if (name.Length == 1 && char.IsDigit(name[0]))
                name = "Digit" + name;
            // Numbers are not names: Enum.TryParse would take "7" as the seventh key.
            if (char.IsDigit(name[0]) || name[0] == '-')
                return false;
            return Enum.TryParse(name, true, out key) && key != Key.None;
        }

        public static Key ParseKey(string name)
            => TryParseKey(name, out Key key) ? key : throw new ArgumentException("Unknown key: " + name);

        /// Lets go of everything at once, without release flags: a fresh start for a new scene.
        public static void Clear()
        {
            foreach (var control in Keyboard.current.allKeys)
                control.m_Down = control.m_Pressed = control.m_OneFrame = false;
            Mouse mouse = Mouse.current;
            for (int i = 0; i < 3; i++)
            {
                var control = mouse.Button(i);
                control.m_Down = control.m_Pressed = control.m_OneFrame = false;
            }
            mouse.delta.m_Value = Vector2.zero;
            mouse.scroll.m_Value = Vector2.zero;
        }

        internal static void EndFrame()
        {
            foreach (var control in Keyboard.current.allKeys)
                control.EndFrame();
            Mouse mouse = Mouse.current;
            for (int i = 0; i < 3; i++)
                mouse.Button(i).EndFrame();
            mouse.delta.m_Value = Vector2.zero;
            mouse.scroll.m_Value = Vector2.zero;
        }
    }
}
