using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using UnityEngine.Video;

namespace WeldeRia.UI
{
    /// <summary>
    /// Plays the title clip before the menu. The video plays into a render texture that the
    /// overlay shows, and its sound goes through a source of its own. A click or a key ends it
    /// early; when it comes to an end - or gives up on coming to one - a short fade lifts it off
    /// and the overlay stops catching the pointer. Built in UI Toolkit.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class IntroPlayer : MonoBehaviour
    {
        private const string FadingClass = "intro--fading";
        private const string HiddenClass = "intro--hidden";

        private const string ScreenName = "screen";
        private const string PanelName = "intro";

        [SerializeField]
        [Tooltip("Plays the intro clip into the render texture below.")]
        private VideoPlayer video;

        [SerializeField]
        [Tooltip("The texture the video plays into; the overlay shows it.")]
        private RenderTexture screen;

        [SerializeField]
        [Tooltip("2D source the video's sound goes through.")]
        private AudioSource sound;

        [SerializeField]
        [Tooltip("Seconds the overlay takes to fade into the menu; matches the transition in Intro.uss.")]
        private float fadeSeconds = 0.6f;

        [SerializeField]
        [Tooltip("Seconds after the start before a key or a click skips the intro.")]
        private float skipAfter = 0.4f;

        [SerializeField]
        [Tooltip("Seconds the intro may take beyond its clip's length (a video that never starts) "
            + "before it is given up.")]
        private float giveUpAfter = 3f;

        private VisualElement m_Panel;
        private float m_Started;
        private float m_FadeStarted = -1f;
        private bool m_Over;
        private float m_Volume = 1f;

        private void OnEnable()
        {
            VisualElement root = GetComponent<UIDocument>().rootVisualElement;
            root.StretchToParentSize();
            // The root never catches the pointer; only the intro panel does, until Finish turns
            // that off too.
            root.pickingMode = PickingMode.Ignore;
            m_Panel = root.Q(PanelName);

            root.Q(ScreenName).style.backgroundImage =
                Background.FromRenderTexture(screen);
        }

        private void Start()
        {
            // Unscaled time, so skip, give-up and fade still run when the time scale is zero.
            m_Started = Time.unscaledTime;

            if (sound != null)
            {
                // The authored volume is kept as the level the fade starts from.
                m_Volume = sound.volume;
            }

            // Black while the clip decodes.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = screen;
            GL.Clear(true, true, Color.black);
            // The previous active target is restored so later rendering is unaffected.
            RenderTexture.active = previous;

            // Clip end and decode error both go through Finish, which acts only once.
            video.loopPointReached += _ => Finish();
            video.errorReceived += (_, message) =>
            {
                Debug.LogWarning($"[Intro] {message}");
                Finish();
            };
            // Prepare is asynchronous, so playback starts only once it completes.
            video.prepareCompleted += player => player.Play();
            video.Prepare();
        }

        private void Update()
        {
            float time = Time.unscaledTime;

            if (m_Over)
            {
                // The sound fades with the overlay; once the fade is complete the video is
                // stopped and the overlay hidden.
                float progress = Mathf.Clamp01((time - m_FadeStarted) / Mathf.Max(0.01f, fadeSeconds));

                if (sound != null)
                {
                    sound.volume = m_Volume * (1f - progress);
                }

                if (progress < 1f)
                {
                    return;
                }

                video.Stop();
                m_Panel.AddToClassList(HiddenClass);
                // Disabling stops Update once the intro is gone.
                enabled = false;
                return;
            }

            // A missing clip counts as zero length, so the intro is given up after giveUpAfter
            // alone. A 12 s clip with giveUpAfter 3 is given up at 15 s.
            float clipLength = video.clip != null ? (float)video.clip.length : 0f;

            // Presses in the first skipAfter seconds are ignored.
            if (time - m_Started >= skipAfter && SkipPressed())
            {
                Finish();
                return;
            }

            if (time - m_Started > clipLength + giveUpAfter)
            {
                Finish();
            }
        }

        private static bool SkipPressed()
        {
            Keyboard keyboard = Keyboard.current;

            if (keyboard != null && keyboard.anyKey.wasPressedThisFrame)
            {
                return true;
            }

            Mouse mouse = Mouse.current;
            return mouse != null
                && (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame);
        }

        private void Finish()
        {
            if (m_Over)
            {
                return;
            }

            m_Over = true;
            m_FadeStarted = Time.unscaledTime;
            // The fading overlay lets the pointer through to the menu beneath it.
            m_Panel.pickingMode = PickingMode.Ignore;
            m_Panel.AddToClassList(FadingClass);
        }
    }
}
