using UnityEngine;
using UnityEngine.UIElements;

namespace WeldeRia.Audio
{
    /// <summary>
    /// Click and hover sounds for every button of a single UIDocument. Registered on the
    /// document root, so buttons added to the document later are covered as well.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class UiSounds : MonoBehaviour
    {
        [Tooltip("A 2D source routed to the SFX group.")]
        [SerializeField] AudioSource source;
        [SerializeField] SoundSet click = new SoundSet();
        [SerializeField] SoundSet hover = new SoundSet();

        VisualElement m_Root;
        Button m_Hovered;

        void OnEnable()
        {
            m_Root = GetComponent<UIDocument>().rootVisualElement;
            // Without a root nothing is registered, and OnDisable then has nothing to remove.
            if (m_Root == null)
                return;

            // On the root, the bubbling events of the whole document are heard, wherever the
            // screen mounts the button.
            m_Root.RegisterCallback<ClickEvent>(OnClick);
            m_Root.RegisterCallback<PointerOverEvent>(OnPointerOver);
        }

        void OnDisable()
        {
            if (m_Root == null)
                return;
            m_Root.UnregisterCallback<ClickEvent>(OnClick);
            m_Root.UnregisterCallback<PointerOverEvent>(OnPointerOver);
            // Cleared so a second OnDisable does nothing and the next enable fetches the root
            // again.
            m_Root = null;
        }

        static Button ButtonOf(IEventHandler target)
        {
            // The target may be a label or icon inside the button. The search starts at the
            // element itself and walks up to the nearest Button.
            return (target as VisualElement)?.GetFirstOfType<Button>();
        }

        void OnClick(ClickEvent e)
        {
            Button button = ButtonOf(e.target);
            // Disabled buttons stay silent.
            if (button == null || !button.enabledInHierarchy)
                return;
            click.Play(source);
        }

        void OnPointerOver(PointerOverEvent e)
        {
            Button button = ButtonOf(e.target);
            // PointerOver fires again for each child the pointer crosses. Remembering the button
            // keeps it to one hover sound per button, and leaving for a non-button resets it.
            if (button == m_Hovered)
                return;
            m_Hovered = button;
            if (button != null && button.enabledInHierarchy)
                hover.Play(source);
        }
    }
}
