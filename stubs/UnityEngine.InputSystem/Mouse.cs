// Stand-in for Unity's Mouse (UnityEngine.InputSystem): buttons, and the frame's movement and scroll.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Mouse
    {
        internal Mouse() { }

        /// The one mouse of the machine.
        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();

        /// Movement in pixels over this frame.
        public Vector2Control delta { get; } = new Vector2Control();

        /// Scroll over this frame.
        public Vector2Control scroll { get; } = new Vector2Control();

        /// 0 left, 1 right, 2 middle, as the start numbers them.
        internal ButtonControl Button(int button) => button switch
        {
            0 => leftButton,
            1 => rightButton,
            2 => middleButton,
            _ => throw new System.ArgumentOutOfRangeException(nameof(button)),
        };
    }
}
