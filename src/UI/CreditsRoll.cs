using UnityEngine;
using UnityEngine.UIElements;

namespace WeldeRia.UI
{
    using WeldeRia.Digging;

    /// <summary>
    /// The names at the end of a winning run. Once the escape verdict has shown for a few seconds,
    /// the whole screen goes black and the credits are pulled up from the bottom. They stop when
    /// the last names stand in the middle of the screen. Once the player is gone, they stay a
    /// little longer and then fade away.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class CreditsRoll : MonoBehaviour
    {
        /// <summary>Seconds the verdict of the escape stays on screen before the credits start.</summary>
        [Tooltip("Seconds the verdict of the escape stays on screen before the credits start.")]
        [SerializeField] private float delay = 6f;
        /// <summary>Seconds the black takes to come up before the names start to rise.</summary>
        [Tooltip("Seconds the black takes to come up before the names start to rise.")]
        [SerializeField] private float fadeSeconds = 1.2f;
        /// <summary>How fast the names rise, screen points per second.</summary>
        [Tooltip("How fast the names rise, screen points per second.")]
        [SerializeField] private float speed = 75f;
        /// <summary>Back in the main menu: seconds the thanks stay in the middle before the credits fade away.</summary>
        [Tooltip("Back in the main menu: seconds the thanks stay in the middle before the credits fade away.")]
        [SerializeField] private float endHold = 3f;

        private const string HiddenClass = "credits--hidden";
        private const string ShownClass = "credits--shown";
        private const string HintHiddenClass = "credits__hint--hidden";

        private VisualElement m_Credits;
        private VisualElement m_Roll;
        private VisualElement m_End;
        private VisualElement m_Hint;
        private CoopPlayer m_Escaped;
        private float m_EscapedAt;

        /// <summary>
        /// -1 stands for "not shown". Unscaled time is never negative, so any real start time
        /// counts as rolling.
        /// </summary>
        private float m_ShownAt = -1f;
        private float m_HideAt = -1f;
        private bool m_Ended;
        private float m_EndedAt;

        /// <summary>True while the credits are up, from the first frame of the fade.</summary>
        public bool IsRolling => m_ShownAt >= 0f;

        private void OnEnable()
        {
            VisualElement root = GetComponent<UIDocument>().rootVisualElement;
            root.StretchToParentSize();
            root.pickingMode = PickingMode.Ignore;
            m_Credits = root.Q("credits");
            m_Roll = root.Q("roll");
            m_End = root.Q("end");
            m_Hint = root.Q("hint");
            // Re-enabling always starts with the credits down.
            m_ShownAt = -1f;
            m_HideAt = -1f;
        }

        private void Update()
        {
            // Unscaled, so the credits wait and roll even with the time scale at zero.
            float now = Time.unscaledTime;
            CoopPlayer player = CoopPlayer.Local;

            if (!IsRolling)
            {
                WaitForEscape(player, now);
                return;
            }
            // Once the fade-out has begun, only the wait for Hide runs, and the roll stays where
            // it stopped.
            if (m_HideAt >= 0f)
            {
                if (now >= m_HideAt)
                {
                    Hide();
                }
                return;
            }

            Roll(now);
            // A new game's player is not the one who escaped.
            bool hasEscapedPlayer = player != null && player == m_Escaped;
            // The hint shows only once the roll has stopped and while the escaped player still exists.
            m_Hint.EnableInClassList(HintHiddenClass, !m_Ended || !hasEscapedPlayer);
            // Fading out needs both the stop and the player's absence. endHold counts from the
            // stop, so a player who left earlier sees the fade endHold after the stop.
            if (m_Ended && !hasEscapedPlayer && now - m_EndedAt >= endHold)
            {
                m_Credits.RemoveFromClassList(ShownClass);
                // The hidden class waits fadeSeconds, so the removal of the shown class has time
                // to fade out first.
                m_HideAt = now + fadeSeconds;
            }
        }

        /// <summary>Counts the delay after the escape from the frame this one showed.</summary>
        private void WaitForEscape(CoopPlayer player, float now)
        {
            // Losing the player or the escaped state resets the count.
            if (player == null || !player.IsEscaped)
            {
                m_Escaped = null;
                return;
            }
            // The delay counts from the first frame this player is seen escaped. A different local
            // player restarts it.
            if (m_Escaped != player)
            {
                m_Escaped = player;
                m_EscapedAt = now;
            }
            if (now - m_EscapedAt >= delay)
            {
                Show();
            }
        }

        /// <summary>Puts the names below the screen, fades the black in and starts the rolling.</summary>
        public void Show()
        {
            m_ShownAt = Time.unscaledTime;
            m_HideAt = -1f;
            m_Ended = false;
            // Four screen heights down: whichever height the screen ends up having, the rise starts off it.
            m_Roll.style.translate = new Translate(0, Screen.height * 4f);
            m_Hint.AddToClassList(HintHiddenClass);
            // While shown, the credits take the pointer, so nothing behind them is hit.
            m_Credits.pickingMode = PickingMode.Position;
            m_Credits.RemoveFromClassList(HiddenClass);
            // A frame later, so that both start states are laid out and the fade animates.
            m_Credits.schedule.Execute(() => m_Credits.AddToClassList(ShownClass)).ExecuteLater(30L);
        }

        private void Hide()
        {
            m_ShownAt = -1f;
            m_HideAt = -1f;
            m_Credits.pickingMode = PickingMode.Ignore;
            m_Credits.RemoveFromClassList(ShownClass);
            m_Credits.AddToClassList(HiddenClass);
        }

        /// <summary>
        /// Rises the roll up until the last name with the thanks below it are in the middle
        /// of the screen.
        /// </summary>
        private void Roll(float now)
        {
            float height = m_Credits.layout.height;
            Rect end = m_End.layout;
            // Before the first layout the sizes are NaN. The roll waits a frame rather than
            // placing itself from them.
            if (float.IsNaN(height) || float.IsNaN(end.height) || height <= 0f)
            {
                return;
            }

            // At the start, the top of the roll sits on the bottom edge of the credits area.
            float start = height;
            // This puts the centre of the end block at mid-screen. For example, height 1080 with
            // the end at y 3000 and 200 high gives 540 - 3100 = -2560.
            float stop = height * 0.5f - (end.y + end.height * 0.5f);
            // Nothing rises during the fade. For example, 5 s after Show with a fade of 1.2 and a
            // speed of 75, the roll has travelled 285 points.
            float travelled = Mathf.Max(0f, now - m_ShownAt - fadeSeconds) * speed;
            // The Max clamps the roll at the stop, so it never rises past the middle.
            float shift = Mathf.Max(stop, start - travelled);
            m_Roll.style.translate = new Translate(0, shift);
            bool ended = shift <= stop;
            // m_EndedAt is taken only on the frame the roll first reaches its stop.
            if (ended && !m_Ended)
            {
                m_EndedAt = now;
            }
            m_Ended = ended;
        }
    }
}
