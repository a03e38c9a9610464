using System.Collections.Generic;
using WeldeRia.Bots;
using WeldeRia.Digging;
using UnityEngine;
using UnityEngine.UIElements;

namespace WeldeRia.UI
{
    /// <summary>
    /// A nickname above every other miner and the nearest bots, seen from the camera.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class NameplatesUI : MonoBehaviour
    {
        [Tooltip("Farther than this the nickname is not shown.")]
        [SerializeField] private float maxDistance = 45f;
        [Tooltip("Nearer than this the label stays at full size; it shrinks down to half at the max distance.")]
        [SerializeField] private float fullSizeDistance = 6f;
        [Tooltip("Farther than this a bot's nickname is not shown.")]
        [SerializeField] private float botMaxDistance = 25f;

        /// <summary>
        /// Reused every frame. It holds squared distances, which are only used for ordering.
        /// </summary>
        private readonly List<(float sqrDistance, MinerBot bot)> m_Bots = new();

        private Label[] m_Plates;
        private Label[] m_BotPlates;

        private void OnEnable()
        {
            var root = GetComponent<UIDocument>().rootVisualElement;
            // Stretch over the whole panel so the CameraTransformWorldToPanel positions
            // it gets are panel-relative; the cover is picking-ignored, clicks pass through.
            root.StretchToParentSize();
            root.pickingMode = PickingMode.Ignore;

            // The label pools come from the document, and their sizes cap how many names are
            // shown.
            m_Plates = root.Query<Label>(className: "nameplate--player").ToList().ToArray();
            m_BotPlates = root.Query<Label>(className: "nameplate--bot").ToList().ToArray();

            // Hidden until LateUpdate has somewhere to put them.
            foreach (var plate in m_Plates)
                plate.style.display = DisplayStyle.None;
            foreach (var plate in m_BotPlates)
                plate.style.display = DisplayStyle.None;
        }

        private void LateUpdate()
        {
            var usedPlayers = 0;
            var usedBots = 0;
            var local = CoopPlayer.Local;
            if (local != null && local.View != null && !PauseMenu.IsOpen)
            {
                var camera = local.View;
                // The panel is taken from the first player plate, so with no player plates, bot
                // names don't show either.
                var panel = m_Plates.Length > 0 ? m_Plates[0].panel : null;
                if (panel != null)
                {
                    foreach (var player in CoopPlayer.All)
                    {
                        if (usedPlayers >= m_Plates.Length)
                            break;

                        // Your own miner, and one swallowed away in the dark, show none.
                        if (player != local && !player.IsSwallowed &&
                            Place(m_Plates[usedPlayers], player.Nickname, player.NameplatePosition, camera, panel, maxDistance))
                            usedPlayers++;
                    }

                    // The nearest bots first: there are only so many labels.
                    m_Bots.Clear();
                    var here = camera.transform.position;
                    foreach (var bot in MinerBot.All)
                    {
                        if (bot == null || !bot.IsSpawned)
                            continue;

                        // A squared distance is enough to sort by, and Place measures the true
                        // distance itself.
                        m_Bots.Add(((bot.NameplatePosition - here).sqrMagnitude, bot));
                    }
                    m_Bots.Sort((a, b) => a.sqrDistance.CompareTo(b.sqrDistance));

                    foreach (var entry in m_Bots)
                    {
                        var bot = entry.bot;
                        if (usedBots >= m_BotPlates.Length)
                            break;

                        // A failed Place keeps the slot for the next bot, since a near bot behind
                        // the camera is skipped.
                        if (Place(m_BotPlates[usedBots], bot.Nickname, bot.NameplatePosition, camera, panel, botMaxDistance))
                            usedBots++;
                    }
                }
            }

            // Plates left over from the last frame are hidden.
            for (var i = usedPlayers; i < m_Plates.Length; i++)
                m_Plates[i].style.display = DisplayStyle.None;
            for (var i = usedBots; i < m_BotPlates.Length; i++)
                m_BotPlates[i].style.display = DisplayStyle.None;
        }

        private bool Place(Label plate, string nickname, Vector3 world, Camera camera, IPanel panel, float farthest)
        {
            // A missing name uses no plate, so the slot goes to the next candidate.
            if (string.IsNullOrEmpty(nickname))
                return false;

            // Leave out points too far away or behind the camera before mapping to the panel.
            var toPoint = world - camera.transform.position;
            var distance = toPoint.magnitude;
            // toPoint isn't normalised, so this drops points less than 0.1 units in front of the
            // camera, as well as any behind it.
            if (distance > farthest || Vector3.Dot(toPoint, camera.transform.forward) <= 0.1f)
                return false;

            var screen = RuntimePanelUtils.CameraTransformWorldToPanel(panel, world, camera);

            // Full size up close, about half size and faded at the max distance.
            var t = Mathf.InverseLerp(fullSizeDistance, farthest, distance);

            plate.text = nickname;
            plate.style.display = DisplayStyle.Flex;
            plate.style.left = screen.x;
            plate.style.top = screen.y;
            plate.style.scale = new Scale(Vector2.one * Mathf.Lerp(1f, 0.55f, t));
            plate.style.opacity = Mathf.Lerp(1f, 0.6f, t);
            return true;
        }
    }
}
