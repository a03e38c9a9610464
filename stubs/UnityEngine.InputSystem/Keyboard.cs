// Stand-in for Unity's Keyboard (UnityEngine.InputSystem): one keyboard whose keys InputState sets.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Keyboard.current is never null here; Unity's is null with no keyboard attached.
    /// </summary>
    public class Keyboard
    {
        private readonly KeyControl[] m_Keys;

        internal Keyboard()
        {
            Key[] all = (Key[])System.Enum.GetValues(typeof(Key));
            m_Keys = new KeyControl[all.Length];
            foreach (Key key in all)
                m_Keys[(int)key] = new KeyControl(key);
            anyKey = new AnyKeyControl(m_Keys);
        }

        /// The one keyboard of the machine.
        public static Keyboard current { get; } = new Keyboard();

        /// <summary>
        /// Unity's indexer throws for Key.None; here it returns a control.
        /// </summary>
        public KeyControl this[Key key] => m_Keys[(int)key];

        internal KeyControl[] allKeys => m_Keys;

        public AnyKeyControl anyKey { get; }

        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl escapeKey => this[Key.Escape];
    }
}
