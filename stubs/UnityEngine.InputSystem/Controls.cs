// Stand-in for Unity's input controls (UnityEngine.InputSystem.Controls): button and vector state
// that InputState sets and clears at the end of each frame.
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal bool m_Down;
        internal bool m_Pressed;
        internal bool m_OneFrame;

        public virtual bool isPressed => m_Down;
        public virtual bool wasPressedThisFrame => m_Pressed;

        internal void Set(bool down, bool oneFrame)
        {
            if (down == m_Down)
                return;
            m_Down = down;
            m_Pressed |= down;
            m_OneFrame = down && oneFrame;
        }

        /// The frame's flags go; a one-frame press lets go.
        internal void EndFrame()
        {
            m_Pressed = false;
            if (m_OneFrame)
                Set(false, false);
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key)
        {
        }
    }

    /// Down while any of its keys is down: the keyboard's anyKey.
    public class AnyKeyControl : ButtonControl
    {
        private readonly IReadOnlyList<ButtonControl> m_Keys;

        internal AnyKeyControl(IReadOnlyList<ButtonControl> keys)
        {
            m_Keys = keys;
        }

        public override bool isPressed => Any(k => k.isPressed);
        public override bool wasPressedThisFrame => Any(k => k.wasPressedThisFrame);

        private bool Any(System.Func<ButtonControl, bool> test)
        {
            foreach (ButtonControl k in m_Keys)
            {
                if (test(k))
                    return true;
            }
            return false;
        }
    }

    public class Vector2Control
    {
        internal Vector2 m_Value;

        public Vector2 ReadValue() => m_Value;
    }
}
