/*
 * Binds the main menu's nickname field and colour swatches to PlayerProfile and the preview miner,
 * and lets the player spin the preview by dragging. Start wires everything once. The field writes
 * each edit to PlayerProfile.Nickname. Each swatch inside the palette calls Select, which stores
 * the index, dresses the preview and marks the chosen button. The drag handlers only change a yaw
 * value. Update applies that yaw on top of the turntable's starting rotation and, once dragging
 * has been idle past returnDelay, eases it back to zero.
 */
using WeldeRia.Player;
using UnityEngine;
using UnityEngine.UIElements;

namespace WeldeRia.UI
{
    /// <summary>
    /// The player's name and miner colour, before a game starts.
    /// </summary>
    /// <remarks>
    /// e.g. <code>
    /// &lt;visualTreeAsset path="MainMenu"&gt;
    ///   &lt;ui:VisualElement&gt;
    ///     &lt;ui:TextField name="nickname"/&gt;
    ///     &lt;ui:Label name="swatchName"/&gt;
    ///     &lt;ui:VisualElement name="dragZone"/&gt;
    ///     &lt;ui:VisualElement name="swatches"&gt;
    ///       &lt;ui:Button name="swatch" class="swatch"&gt;
    ///         &lt;ui:VisualElement class="swatch__chip"/&gt;
    ///       &lt;/ui:Button&gt;
    ///     &lt;/ui:VisualElement&gt;
    ///   &lt;/ui:VisualElement&gt;
    /// &lt;/visualTreeAsset&gt;
    /// </code>
    /// </remarks>
    public class MainMenuProfile : MonoBehaviour
    {
        [SerializeField] private UIDocument menuDocument;

        [Tooltip("The preview miner in the menu stage.")]
        [SerializeField] private MinerOutfit preview;
        [Tooltip("What turns when the player drags: the preview miner's root.")]
        [SerializeField] private Transform turntable;
        [Tooltip("Degrees of turn per pixel of drag.")]
        [SerializeField] private float dragSpeed = 0.45f;
        [Tooltip("Seconds after a drag before the miner turns back to face the camera.")]
        [SerializeField] private float returnDelay = 2.5f;
        [Tooltip("How quickly the miner turns back (per second).")]
        [SerializeField] private float returnSpeed = 2.5f;

        private TextField m_Nickname;
        private Label m_SwatchName;
        private Button[] m_Swatches;

        /// <summary>
        /// Captured in Start so the yaw is applied relative to the pose set in the scene instead of
        /// replacing it.
        /// </summary>
        private Quaternion m_RestRotation;
        private float m_Yaw;
        /// <summary>
        /// Negative infinity lets Update's return check pass from the first frame, before any drag
        /// has happened.
        /// </summary>
        private float m_LastDragTime = float.NegativeInfinity;
        private bool m_Dragging;
        private float m_LastPointerX;

        private void Start()
        {
            m_RestRotation = turntable.localRotation;

            var palette = preview.Palette;
            var root = menuDocument.rootVisualElement;

            m_Nickname = root.Q<TextField>("nickname");
            m_Nickname.maxLength = PlayerProfile.MaxNicknameLength;
            m_Nickname.textEdition.placeholder = "Шахтёр";
            // Set without notify so loading the stored name does not fire the callback that writes
            // it straight back.
            m_Nickname.SetValueWithoutNotify(PlayerProfile.TypedNickname);
            m_Nickname.RegisterValueChangedCallback(e => PlayerProfile.Nickname = e.newValue);
            // On losing focus the shown text is silently replaced by PlayerProfile.TypedNickname,
            // so the field ends showing that value rather than the raw keystrokes.
            m_Nickname.RegisterCallback<FocusOutEvent>(_ => m_Nickname.SetValueWithoutNotify(PlayerProfile.TypedNickname));

            m_SwatchName = root.Q<Label>("swatchName");

            m_Swatches = root.Q("swatches").Query<Button>("swatch").ToList().ToArray();

            // The row holds as many buttons as any palette needs; hide the extras, and
            // dress the rest in this palette's colours.
            for (var i = 0; i < m_Swatches.Length; i++)
            {
                var swatch = m_Swatches[i];

                if (i >= palette.Count)
                {
                    swatch.style.display = DisplayStyle.None;
                    continue;
                }

                // A per-iteration copy, so each button's lambda selects its own index instead of
                // the loop's final value.
                var index = i;
                swatch.Q(className: "swatch__chip").style.backgroundColor = palette[i].color;
                swatch.tooltip = palette[i].name;
                swatch.clicked += () => Select(index);
            }

            var dragZone = root.Q("dragZone");
            dragZone.RegisterCallback<PointerDownEvent>(OnPointerDown);
            dragZone.RegisterCallback<PointerMoveEvent>(OnPointerMove);
            dragZone.RegisterCallback<PointerUpEvent>(OnPointerUp);
            dragZone.RegisterCallback<PointerCaptureOutEvent>(_ => m_Dragging = false);

            // The stored index goes through palette.Clamp first, since Select indexes
            // preview.Palette and m_Swatches with it directly.
            Select(palette.Clamp(PlayerProfile.OutfitIndex));
        }

        /// <summary>
        /// Put the chosen colour on the preview miner and tell the player.
        /// </summary>
        private void Select(int index)
        {
            // Written only when it differs, so the first Select from Start does not assign the
            // same stored value again.
            if (PlayerProfile.OutfitIndex != index)
                PlayerProfile.OutfitIndex = index;

            preview.Apply(index);

            for (var i = 0; i < m_Swatches.Length; i++)
                m_Swatches[i].EnableInClassList("swatch--selected", i == index);

            m_SwatchName.text = preview.Palette[index].name;
        }

        private void OnPointerDown(PointerDownEvent e)
        {
            if (e.button != (int)MouseButton.LeftMouse)
                return;

            m_Dragging = true;
            m_LastPointerX = e.position.x;
            // Capture keeps move and up events coming while the pointer is outside the drag zone.
            // If capture is lost another way, the PointerCaptureOutEvent callback clears
            // m_Dragging.
            PointerCaptureHelper.CapturePointer(e.target, e.pointerId);
            // Blurring ends any nickname edit, which also runs the focus-out reset of the field.
            m_Nickname.Blur();
        }

        private void OnPointerMove(PointerMoveEvent e)
        {
            if (!m_Dragging)
                return;

            var delta = e.position.x - m_LastPointerX;
            m_LastPointerX = e.position.x;

            // For example, a 100-pixel drag to the right with dragSpeed 0.45 subtracts 45 degrees
            // of yaw.
            m_Yaw -= delta * dragSpeed;
            // Refreshed on every move so returnDelay counts from the last movement, not from the
            // press.
            m_LastDragTime = Time.unscaledTime;
        }

        private void OnPointerUp(PointerUpEvent e)
        {
            if (!m_Dragging)
                return;

            m_Dragging = false;
            PointerCaptureHelper.ReleasePointer(e.target, e.pointerId);
            m_LastDragTime = Time.unscaledTime;
        }

        private void Update()
        {
            if (!turntable.gameObject.activeInHierarchy)
                return;

            if (!m_Dragging && Time.unscaledTime - m_LastDragTime > returnDelay)
            {
                // Settle back to facing the camera, by whichever way round is shorter.
                m_Yaw = Mathf.DeltaAngle(0f, m_Yaw);
                // DeltaAngle above wraps yaw into -180..180, so 350 becomes -10 and the miner
                // turns back 10 degrees, not 350. The factor 1 - exp(-returnSpeed·dt) does not
                // depend on frame rate. With returnSpeed 2.5, about 92% of the remaining angle
                // goes each second. Unscaled time keeps this moving when timeScale is zero.
                m_Yaw = Mathf.Lerp(m_Yaw, 0f, 1f - Mathf.Exp(-returnSpeed * Time.unscaledDeltaTime));
            }

            // Yaw is multiplied on the right, so it turns about the rest pose's own up axis.
            turntable.localRotation = m_RestRotation * Quaternion.Euler(0f, m_Yaw, 0f);
        }
    }
}
