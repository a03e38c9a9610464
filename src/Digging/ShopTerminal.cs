/*
 * Runs a networked shop on a monitor's canvas. Aim turns a world point into canvas coordinates,
 * moves the pointer, highlights the button under it and passes clicks to PressRpc. The cart is a
 * NetworkList of byte counters, one per catalogue entry, and every change to it redraws the cart
 * on each peer. Order checks the cart, the free spots for machines and the furnace's money in that
 * order, then spawns machines at once and queues consumables. Update drains that queue on the
 * server, one item per interval. Tier pages ask QuestBoard whether a tier is open and show its
 * quests while it is not.
 */
using UnityEngine;
using UnityEngine.UI;
using Unity.Netcode;
using WeldeRia.Audio;
using WeldeRia.Player;

namespace WeldeRia.Digging
{
    /// <summary>
    /// Магазин на экране терминала: прицел и ЛКМ выбирают уровень и собирают список,
    /// сервер списывает деньги через <see cref="MegaFurnace"/> и выдаёт заказ — расходники
    /// вылетают из трубы, оборудование встаёт на свободные отведённые места.
    /// </summary>
    public partial class ShopTerminal : NetworkBehaviour
    {
        /// <summary>
        /// Order sends one of these to NoticeRpc with a number: the total for a paid order, the
        /// shortfall for NoMoney, and zero for an empty cart or no room.
        /// </summary>
        private enum Notice : byte { Ordered, NoMoney, EmptyCart, Locked, OrderedMachines, NoRoom }

        /// <summary>
        /// Entries form one flat array indexed as tier * ItemsPerTier + line, so with 3 items per
        /// tier the second line of tier 2 is entry 7; its length must be at least the number of
        /// tier tabs times ItemsPerTier.
        /// </summary>
        [Header("Catalogue")]
        [Tooltip("Tier by tier, the same items in the same order within every tier.")]
        [SerializeField] private ShopEntry[] entries;

        // Tier pages: the order button is shared, and the cart survives flipping a page.
        private const byte MaxPerItem = 9;
        /// <summary>
        /// ShowTier clamps the open tier to these tabs, so their count sets how many tiers can be
        /// paged.
        /// </summary>
        [Tooltip("One per tier; the open one is shown lit.")]
        [SerializeField] private ShopButton[] tierTabs;
        /// <summary>
        /// Row i always shows line i of the open tier; ShowTier repositions and scales the visible
        /// ones each time it runs.
        /// </summary>
        [Tooltip("Lines of the catalogue page, one per item of a tier, top to bottom. A line is hidden in the tiers that do not sell its item, and the ones below it move up.")]
        [SerializeField] private GameObject[] lines;
        /// <summary>
        /// Its length is ItemsPerTier, so it also sets how entries are split into tiers.
        /// </summary>
        [Tooltip("...what the item of the open tier does.")]
        [SerializeField] private Text[] lineNotes;
        [Tooltip("...and what it costs.")]
        [SerializeField] private Text[] linePrices;

        [Header("A tier that is not open yet")]
        [Tooltip("Shown on the catalogue page instead of its lines while the tier is closed.")]
        [SerializeField] private GameObject lockedPanel;
        [SerializeField] private Text lockedTitle;
        [Tooltip("The quests that open the tier, one line each; lines left over are hidden.")]
        [SerializeField] private Text[] lockedQuests;
        [Tooltip("...and how far each has got.")]
        [SerializeField] private Text[] lockedProgress;
        [Tooltip("Colour of a quest that is done; the others keep the colour they have in the scene.")]
        [SerializeField] private Color questDoneColor = new Color(0.1f, 0.48f, 0.1f);

        [Header("Screen")]
        [Tooltip("The canvas on the monitor; its rectangle is the screen.")]
        [SerializeField] private RectTransform screen;
        [Tooltip("The pointer; its pivot is its tip.")]
        [SerializeField] private RectTransform pointer;
        /// <summary>
        /// Aim tests every button against the world point, and the last one in this array that
        /// contains it wins.
        /// </summary>
        [SerializeField] private ShopButton[] buttons;
        [Tooltip("Shown instead of the cart's lines while it is empty.")]
        [SerializeField] private GameObject emptyCartLabel;
        [SerializeField] private Text totalText;
        [SerializeField] private Text balanceText;
        [SerializeField, TextArea] private string idleStatus = "Наведите прицел на кнопку и нажмите левую кнопку мыши. Товар выдаётся из трубы справа.";
        [Tooltip("Seconds an answer stays on screen.")]
        [SerializeField] private float noticeTime = 4f;
        [Tooltip("Where the shop answers an order; the hint is back after a while.")]
        [SerializeField] private Text statusText;
        [SerializeField] private Text clockText;

        [Header("Delivery")]
        [Tooltip("Where ordered items appear; they fly out along its forward.")]
        [SerializeField] private Transform pipeMouth;
        [SerializeField] private float spitSpeed = 4.5f;
        [Tooltip("Seconds between two items of one order.")]
        [SerializeField] private float spitInterval = 0.7f;
        [Tooltip("Server-side check: how far from the screen a player may be to use it.")]
        [SerializeField] private float useRange = 9f;

        [Header("Sounds")]
        [Tooltip("3D source at the monitor.")]
        [SerializeField] private AudioSource screenAudio;
        [SerializeField] private SoundSet hoverSound = new SoundSet();
        [SerializeField] private SoundSet pressSound = new SoundSet();
        [SerializeField] private SoundSet orderedSound = new SoundSet();
        [Tooltip("Not enough money, or an empty cart.")]
        [SerializeField] private SoundSet refusedSound = new SoundSet();
        [Tooltip("3D source at the delivery pipe.")]
        [SerializeField] private AudioSource pipeAudio;
        [Tooltip("An item shooting out of the pipe.")]
        [SerializeField] private SoundSet deliverSound = new SoundSet();

        [Header("Feel")]
        [Tooltip("A puff of dust out of the pipe with every item.")]
        [SerializeField] private ParticleSystem pipePuff;
        [SerializeField] private int puffParticles = 18;
        [Tooltip("Camera shake of an item shooting out, for a player at the pipe, and how far it is felt.")]
        [SerializeField] private float deliverShake = 0.18f;
        [SerializeField] private float deliverShakeRadius = 7f;
        [Tooltip("A refused order shakes the status line this far, in canvas units, for this many seconds.")]
        [SerializeField] private float refuseShake = 9f;
        [SerializeField] private float refuseShakeTime = 0.4f;
        [Tooltip("The status line's colour after a paid order and after a refused one; it fades back to its own.")]
        [SerializeField] private Color orderedColor = new Color(0.55f, 0.95f, 0.55f);
        [SerializeField] private Color refusedColor = new Color(1f, 0.42f, 0.36f);
        [SerializeField] private float noticeColorTime = 1.2f;

        /// <summary>
        /// Entry indices waiting to come out of the pipe, one per item; only the server fills and
        /// drains it.
        /// </summary>
        private readonly System.Collections.Generic.Queue<int> m_Delivery = new System.Collections.Generic.Queue<int>();
        // The pointer goes away on its own when Aim stops coming.
        private int m_AimFrame = -10;
        /// <summary>
        /// Impossible values force the first Update to write the balance and the clock.
        /// </summary>
        private int m_ShownMoney = int.MinValue;
        private int m_ShownMinute = -1;
        /// <summary>
        /// Start 100 s in the past so the flash and the shake are already over when the scene
        /// opens.
        /// </summary>
        private float m_NoticeColorStart = -100f;
        private float m_ShakeStart = -100f;
        // One counter per catalogue item, shared by every tier: a tier is a page, and the
        // cart stays when it is flipped.
        private NetworkList<byte> m_Cart;
        private float m_NextSpit;
        private QuestBoard m_Quests;
        private Color m_QuestColor;
        private ShopButton m_Hovered;
        private int m_Tier;
        private float m_NoticeEnd;
        private Color m_StatusColor;
        private Color m_NoticeColor;
        private Vector2 m_StatusRest;
        private Vector2 m_LineTop;
        private Vector2 m_LineStep;

        /// <summary>
        /// The number of notes per page decides the tier size; with 4 notes, tier 2 starts at entry
        /// 8.
        /// </summary>
        private int ItemsPerTier { get { return lineNotes.Length; } }

        /// <summary>
        /// A machine is capped by its spots as well as by MaxPerItem: with 3 spots the limit is 3,
        /// and with no spot array it is 0; consumables are always capped at 9.
        /// </summary>
        private int Limit(int index)
        {
            ShopEntry entry = entries[index];
            if (entry.IsMachine) return Mathf.Min(MaxPerItem, entry.spots != null ? entry.spots.Length : 0);
            return MaxPerItem;
        }

        private void Awake()
        {
            // The NetworkList is created in Awake because Netcode requires network variables to
            // exist before the object spawns.
            m_Cart = new NetworkList<byte>();
            pointer.gameObject.SetActive(false);
            statusText.text = idleStatus;
            // Cache only the start colour.
            m_StatusColor = statusText.color;
            m_StatusRest = statusText.rectTransform.anchoredPosition;
            if (lockedQuests != null && lockedQuests.Length > 0) m_QuestColor = lockedQuests[0].color;
            // Scale and stretch from the laid-out rows, not from anchors guessed here.
            m_LineTop = ((RectTransform)lines[0].transform).anchoredPosition;
            if (lines.Length > 1) m_LineStep = ((RectTransform)lines[1].transform).anchoredPosition - m_LineTop;
            // No QuestBoard is followed yet, so tier 0 draws as open until Update picks one up.
            ShowTier(0);
            ShowCart();
        }

        /// <summary>
        /// The server starts with an empty cart, one counter per catalogue item, and no
        /// pending delivery.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            // Only the server fills the counters; clients receive the list and redraw through
            // OnCartChanged.
            if (IsServer) ClearOrders();
            m_Cart.OnListChanged += OnCartChanged;
            ShowCart();
        }

        /// <summary>
        /// Rebuilds the cart with a zero for every entry, including unsold ones, so indices line up
        /// with entries, and drops any items still waiting in the pipe queue.
        /// </summary>
        public void ClearOrders()
        {
            m_Cart.Clear();
            for (int i = 0; i < entries.Length; i++) m_Cart.Add(0);
            m_Delivery.Clear();
        }

        public override void OnNetworkDespawn()
        {
            m_Cart.OnListChanged -= OnCartChanged;
        }

        private void OnCartChanged(NetworkListEvent<byte> change)
        {
            ShowCart();
        }

        /// <summary>
        /// Reads zero before spawning or before the server has filled the list, so the cart and
        /// total draw as empty instead of indexing past the end.
        /// </summary>
        private int CountOf(int index)
        {
            if (!IsSpawned || index >= m_Cart.Count) return 0;
            return m_Cart[index];
        }

        /// <summary>
        /// Sums count times price across every tier: two items at 50 and one at 120 give 220.
        /// </summary>
        private int Total()
        {
            int sum = 0;
            for (int i = 0; i < entries.Length; i++) sum += CountOf(i) * entries[i].price;
            return sum;
        }

        /// <summary>
        /// Only sold entries get a cart line; a line is hidden at zero, and the empty label shows
        /// only when the sold entries add up to no items.
        /// </summary>
        private void ShowCart()
        {
            int packets = 0;
            for (int i = 0; i < entries.Length; i++)
            {
                if (!entries[i].Sold) continue;
                int count = CountOf(i);
                packets += count;
                entries[i].cartLine.SetActive(count > 0);
                entries[i].cartCount.text = "× " + count;
                entries[i].cartSum.text = (count * entries[i].price) + " $";
            }
            emptyCartLabel.SetActive(packets == 0);
            totalText.text = Total() + " $";
        }

        private void ShowTier(int tier)
        {
            // Any tier number is clamped, so a button passing 7 with 3 tabs opens tier 2.
            m_Tier = Mathf.Clamp(tier, 0, tierTabs.Length - 1);
            for (int i = 0; i < tierTabs.Length; i++) tierTabs[i].ShowSelected(i == m_Tier);
            // Without a QuestBoard every tier counts as open.
            bool open = m_Quests == null || m_Quests.IsTierOpen(m_Tier);
            ShowLocked(!open);
            int sold = 0;
            // Counts the rows that will show, which the fit below needs; a closed tier counts
            // none.
            for (int i = 0; i < ItemsPerTier; i++) if (open && entries[m_Tier * ItemsPerTier + i].Sold) sold++;
            // Rows keep their laid-out size while they fit the block; a tier with more of
            // them than fit shrinks them all alike. Hidden rows are taken out, so the ones
            // below move up.
            RectTransform rect = (RectTransform)lines[0].transform.parent;
            float step = Mathf.Abs(m_LineStep.y);
            float blockHeight = sold * step;
            // Room is the parent's height less the first row's offset from its top: height 300
            // with the first row at y -20 leaves 280.
            float room = rect.rect.height + m_LineTop.y;
            // With step 40 and 8 rows the block is 320, more than 280, so fit is 0.875 and every
            // row and gap shrinks by that factor; blocks that fit keep fit at 1.
            float fit = blockHeight > room && blockHeight > 0f ? room / blockHeight : 1f;
            // Each shrunk row moves right by half the width it loses: a 400-wide row at 0.875
            // moves 25 units.
            float topOffset = ((RectTransform)lines[0].transform).rect.width * (1f - fit) * 0.5f;
            Vector2 top = m_LineTop + Vector2.right * topOffset;
            // A level that is not open keeps its whole page hidden.
            int placed = 0;
            for (int i = 0; i < ItemsPerTier; i++)
            {
                ShopEntry entry = entries[m_Tier * ItemsPerTier + i];
                bool show = open && entry.Sold;
                lines[i].SetActive(show);
                if (!show) continue;
                RectTransform row = (RectTransform)lines[i].transform;
                // placed counts only the shown rows, so a hidden row leaves no gap and the ones
                // below it move up.
                row.anchoredPosition = top + m_LineStep * (fit * placed++);
                row.localScale = new Vector3(fit, fit, 1f);
                linePrices[i].text = entry.price + " $";
                if (entry.IsMachine) lineNotes[i].text = entry.note;
                else
                {
                    // A consumable's note is built from its item and tier.
                    ItemType item = entry.prefab.Item;
                    int capacity = item.MaxCount(entry.tier);
                    lineNotes[i].text = item switch
                    {
                        ItemType.Shovel => "Копает землю. Прочность " + capacity + ".",
                        ItemType.Pickaxe => entry.tier == 0 ? "Ломает уголь. Прочность " + capacity + "."
                                                            : "Ломает уголь и торф. Прочность " + capacity + ".",
                        ItemType.Drill => "Бурит всё: землю, уголь, торф и сланец. Прочность " + capacity + ".",
                        ItemType.Scanner => "Ищет топливо на 16 м вперёд и вентиляцию за 40 м.",
                        ItemType.Pouch => "Ещё одна ячейка инвентаря, всего до " + 4 + ". Надевается ЛКМ.",
                        _ => "Собирает породу, до " + capacity + " кусков.",
                    };
                }
            }
        }

        /// <summary>
        /// When locked is true m_Quests is set, because ShowTier treats a missing board as open.
        /// </summary>
        private void ShowLocked(bool locked)
        {
            if (lockedPanel == null) return;
            lockedPanel.SetActive(locked);
            if (!locked) return;
            // Uses TierName for the page title, so the title follows the open tier.
            lockedTitle.text = "Уровень «" + ItemTypeExtensions.TierName(m_Tier) + "» закрыт";
            // One line per quest of this tier; the lines left over are hidden, not cleared.
            int shown = 0;
            for (int q = 0; q < m_Quests.QuestCount; q++)
            {
                // Only quests whose shopTier is this tier are listed, in board order.
                if (m_Quests.QuestAt(q).shopTier != m_Tier) continue;
                // Quests beyond the available lines are left out.
                if (shown >= lockedQuests.Length) break;
                bool done = m_Quests.IsDone(q);
                // Done quests use questDoneColor; the others go back to the colour lockedQuests[0]
                // had at Awake, since a reused line may have been coloured done before.
                Color color = done ? questDoneColor : m_QuestColor;
                lockedQuests[shown].gameObject.SetActive(true);
                lockedQuests[shown].text = m_Quests.QuestAt(q).title;
                lockedQuests[shown].color = color;
                lockedProgress[shown].gameObject.SetActive(true);
                lockedProgress[shown].text = m_Quests.ProgressText(q);
                lockedProgress[shown].color = color;
                shown++;
            }
            // Lines left over from a tier with more quests are switched off.
            while (shown < lockedQuests.Length)
            {
                lockedQuests[shown].gameObject.SetActive(false);
                lockedProgress[shown].gameObject.SetActive(false);
                shown++;
            }
        }

        /// <summary>
        /// Unsubscribes from the old board before subscribing to the new one, so a handler is never
        /// attached twice, then redraws the page for the new board.
        /// </summary>
        private void FollowQuests(QuestBoard quests)
        {
            if (m_Quests != null) m_Quests.Changed -= OnQuestsChanged;
            m_Quests = quests;
            if (m_Quests != null) m_Quests.Changed += OnQuestsChanged;
            ShowTier(m_Tier);
        }

        private void OnQuestsChanged()
        {
            ShowTier(m_Tier);
        }

        /// <summary>
        /// Drops the board subscription so the board does not keep calling into a destroyed
        /// terminal.
        /// </summary>
        public override void OnDestroy()
        {
            if (m_Quests != null) m_Quests.Changed -= OnQuestsChanged;
            base.OnDestroy();
        }

        /// <param name="worldPoint">World point in the screen plane; its perpendicular
        /// distance from the plane is ignored — the caller only cares where on the screen
        /// its ray came into it.</param>
        public void Aim(Vector3 worldPoint, bool click)
        {
            // Converting to Vector2 drops the local z, which is why depth from the screen plane
            // does not matter.
            Vector2 local = screen.InverseTransformPoint(worldPoint);
            // A miss leaves m_AimFrame alone, so the pointer hides on the next Update just as if
            // Aim had not been called.
            if (!screen.rect.Contains(local)) return;

            m_AimFrame = Time.frameCount;
            pointer.gameObject.SetActive(true);
            // The pointer's pivot is its tip, so setting its position puts the tip on the hit
            // point.
            pointer.localPosition = new Vector3(local.x, local.y, 0f);

            ShopButton found = null;
            foreach (ShopButton b in buttons) if (b.Contains(worldPoint)) found = b;
            Hover(found);

            // A click over empty screen does nothing but keep the pointer shown.
            if (!click || found == null) return;
            pressSound.Play(screenAudio, 1f);
            switch (found.Action)
            {
                // Paging is local: it is not sent, so each player can view a different tier while
                // sharing one cart.
                case ShopAction.Tier:
                    ShowTier(found.Item);
                    break;
                case ShopAction.Add:
                    // Add sends the item's index across all tiers, not its line. The byte limits
                    // the catalogue to 256 entries.
                    if (IsSpawned) PressRpc(ShopAction.Add, (byte)(m_Tier * ItemsPerTier + found.Item));
                    break;
                default:
                    // Other actions send the button's Item number unchanged.
                    if (IsSpawned) PressRpc(found.Action, (byte)found.Item);
                    break;
            }
        }

        /// <summary>
        /// Sound and highlight change only when the hovered button changes, not on every frame of
        /// Aim.
        /// </summary>
        private void Hover(ShopButton button)
        {
            if (m_Hovered == button) return;
            if (m_Hovered != null) m_Hovered.ShowHover(false);
            m_Hovered = button;
            if (m_Hovered == null) return;
            m_Hovered.ShowHover(true);
            hoverSound.Play(screenAudio, 1f);
        }

        private void Update()
        {
            // The quests can come up after the scene did; until then every tier counts as open.
            if (m_Quests != QuestBoard.Instance) FollowQuests(QuestBoard.Instance);
            // The pointer hides once Aim has not been called for a frame.
            if (pointer.gameObject.activeSelf && Time.frameCount > m_AimFrame + 1)
            {
                pointer.gameObject.SetActive(false);
                Hover(null);
            }
            MegaFurnace furnace = MegaFurnace.Instance;
            // Without a furnace the balance reads 0.
            int money = furnace != null ? furnace.Money : 0;
            if (money != m_ShownMoney)
            {
                m_ShownMoney = money;
                balanceText.text = money + " $";
            }
            // Uses the machine's local time and redraws only when the minute changes.
            System.DateTime now = System.DateTime.Now;
            if (now.Minute != m_ShownMinute)
            {
                m_ShownMinute = now.Minute;
                clockText.text = now.ToString("HH:mm");
            }
            // Runs every frame, which also puts the status line back at its rest position once the
            // shake is over.
            AnimateNotice();
            // A positive m_NoticeEnd is a pending deadline; on reaching it the hint returns and
            // the field goes back to zero, so this runs once per notice.
            if (m_NoticeEnd > 0f && Time.unscaledTime >= m_NoticeEnd)
            {
                m_NoticeEnd = 0f;
                statusText.text = idleStatus;
            }
            // Only the server spawns deliveries.
            if (IsSpawned && IsServer) Deliver();
        }

        private void ClearCart()
        {
            // Counters already at zero are skipped, so only real changes are written to the list
            // and sent.
            for (int i = 0; i < m_Cart.Count; i++) if (m_Cart[i] != 0) m_Cart[i] = 0;
        }

        /// <summary>
        /// The checks run before any money is taken, so an empty cart or missing room refuses the
        /// order without charging.
        /// </summary>
        private void Order()
        {
            int total = Total();
            int packets = 0;
            for (int i = 0; i < m_Cart.Count; i++) packets += m_Cart[i];
            if (packets == 0) { NoticeRpc(Notice.EmptyCart, 0); return; }
            bool machines = false;
            for (int i = 0; i < m_Cart.Count; i++)
            {
                if (m_Cart[i] == 0 || !entries[i].IsMachine) continue;
                machines = true;
                // All-or-nothing: a half-delivered order and the full price aren't a service.
                if (FreeSpots(entries[i]) < m_Cart[i]) { NoticeRpc(Notice.NoRoom, 0); return; }
            }
            MegaFurnace furnace = MegaFurnace.Instance;
            if (furnace == null || !furnace.TrySpend(total))
            {
                // The number sent is the shortfall: a total of 220 with 150 in the furnace sends
                // 70, and with no furnace it sends the whole total.
                NoticeRpc(Notice.NoMoney, total - (furnace != null ? furnace.Money : 0));
                return;
            }
            // A new queue waits one interval before its first item; if items are still pending,
            // the running schedule is kept.
            if (m_Delivery.Count == 0) m_NextSpit = Time.time + spitInterval;
            for (int i = 0; i < m_Cart.Count; i++)
            {
                // Machines are spawned at once on their spots, while consumables join the queue
                // once per ordered item; every entry's count, zero or not, is reported to the
                // quest board with its tier.
                if (entries[i].IsMachine) DeliverMachines(entries[i], m_Cart[i]);
                else for (int j = 0; j < m_Cart[i]; j++) m_Delivery.Enqueue(i);
                if (QuestBoard.Instance != null) QuestBoard.Instance.Bought(entries[i].tier, m_Cart[i]);
            }
            // The cart is cleared only after delivery is set up, since the loop above reads the
            // counters.
            ClearCart();
            NoticeRpc(machines ? Notice.OrderedMachines : Notice.Ordered, total);
        }

        // Shared scratch buffers, filled and read within one call.
        private static readonly System.Collections.Generic.List<Transform> s_FreeSpots = new System.Collections.Generic.List<Transform>();
        private static readonly Collider[] s_Overlap = new Collider[64];

        /// <summary>
        /// A spot is free unless the sphere resting on it overlaps a player, miner bot or tractor;
        /// the list of free spots is left in s_FreeSpots and its count is returned.
        /// </summary>
        private int FreeSpots(ShopEntry entry)
        {
            s_FreeSpots.Clear();
            if (entry.spots == null) return 0;
            // The radius is at least 0.1, and the sphere sits on the spot: radius 0.5 puts its
            // centre 0.5 above.
            float radius = Mathf.Max(0.1f, entry.spotRadius);
            for (int i = 0; i < entry.spots.Length; i++)
            {
                Transform spot = entry.spots[i];
                if (spot == null) continue;
                // Hits beyond the 64 the buffer holds are not seen.
                int hits = Physics.OverlapSphereNonAlloc(spot.position + Vector3.up * radius, radius, s_Overlap, ~0, QueryTriggerInteraction.Ignore);
                bool occupied = false;
                for (int h = 0; h < hits && !occupied; h++)
                {
                    Collider hit = s_Overlap[h];
                    // A player or a machine already standing there; the ground and the walls round it don't count.
                    occupied = hit.GetComponentInParent<CoopPlayer>() != null
                        || hit.GetComponentInParent<WeldeRia.Bots.MinerBot>() != null
                        || hit.GetComponentInParent<WeldeRia.Vehicles.Tractor>() != null;
                }
                if (!occupied) s_FreeSpots.Add(spot);
            }
            return s_FreeSpots.Count;
        }

        /// <summary>
        /// Spawns the ordered machines on the entry's free spots, no more than there are.
        /// </summary>
        private void DeliverMachines(ShopEntry entry, int count)
        {
            if (count == 0) return;
            FreeSpots(entry);
            for (int i = 0; i < count && i < s_FreeSpots.Count; i++)
            {
                Transform spot = s_FreeSpots[i];
                // One shake message per machine, centred on its spot, so each peer near a spot
                // feels it.
                NetworkObject machine = Instantiate(entry.machine, spot.position, spot.rotation);
                machine.Spawn(true);
                MachineDeliveredRpc(spot.position);
            }
        }

        [Rpc(SendTo.Everyone)]
        private void MachineDeliveredRpc(Vector3 at)
        {
            CameraJuice.ShakeAt(at, deliverShake, deliverShakeRadius);
        }

        /// <summary>
        /// Spawns at most one item per call, so items come out spitInterval apart.
        /// </summary>
        private void Deliver()
        {
            if (m_Delivery.Count == 0 || Time.time < m_NextSpit) return;
            m_NextSpit = Time.time + spitInterval;
            ShopEntry entry = entries[m_Delivery.Dequeue()];
            // The item flies out along the pipe.
            Vector3 dir = pipeMouth.forward;
            // The item's length (+y) is turned along the pipe.
            Quaternion rotation = Quaternion.LookRotation(dir) * Quaternion.Euler(90f, 0f, 0f);
            WorldItem item = Instantiate(entry.prefab, pipeMouth.position, rotation);
            item.NetworkObject.Spawn(true);
            // The stack is set after spawning, with the entry's tier and the prefab's item type.
            item.SetContent(ItemStack.Of(item.Item, entry.tier));
            // Speed along the pipe plus up to 0.3 of random jitter; the spin is about the pipe
            // axis, from -6 to 6.
            Vector3 velocity = dir * spitSpeed + Random.insideUnitSphere * 0.3f;
            item.Launch(velocity, dir * Random.Range(-6f, 6f));
            DeliveredRpc();
        }

        [Rpc(SendTo.Everyone)]
        private void DeliveredRpc()
        {
            deliverSound.Play(pipeAudio, 1f);
            if (pipePuff != null) pipePuff.Emit(puffParticles);
            CameraJuice.ShakeAt(pipeMouth.position, deliverShake, deliverShakeRadius);
        }

        /// <summary>
        /// Both effects are timed in unscaled time, so they still play when the game's time scale
        /// is changed.
        /// </summary>
        private void AnimateNotice()
        {
            float now = Time.unscaledTime;
            // Eases back with f squared: with 1.2 s, at 0.6 s f is 0.5 and the colour is a quarter
            // of the way back to rest.
            float f = (now - m_NoticeColorStart) / Mathf.Max(0.01f, noticeColorTime);
            statusText.color = f < 1f ? Color.Lerp(m_NoticeColor, m_StatusColor, f * f) : m_StatusColor;
            // A refused order rattles the line sideways across its lane, in canvas units.
            float t = (now - m_ShakeStart) / Mathf.Max(0.01f, refuseShakeTime);
            // Sin of t*7π gives three and a half swings that shrink to nothing; with 9 units,
            // halfway through the peak is 4.5.
            float dx = t < 1f ? Mathf.Sin(t * Mathf.PI * 7f) * refuseShake * (1f - t) : 0f;
            statusText.rectTransform.anchoredPosition = m_StatusRest + Vector2.right * dx;
        }
    }

    /// <summary>
    /// What the crosshair hints on this frame, or none: the kind of hint, the key that
    /// goes with it, its text and whether it is a warning.
    /// </summary>
    public readonly struct AimHint
    {
        public readonly HintKind Kind;
        public readonly HintKey Key;
        public readonly string Text;
        public readonly bool Warning;

        public AimHint(HintKind kind, HintKey key, string text, bool warning = false)
        {
            Kind = kind;
            Key = key;
            Text = text;
            Warning = warning;
        }

        public bool IsEmpty => Kind == HintKind.None;

        /// <summary>
        /// Keys other than E, G and Lmb get an empty name.
        /// </summary>
        public static string KeyName(HintKey key) => key switch
        {
            HintKey.E => "E",
            HintKey.G => "G",
            HintKey.Lmb => "ЛКМ",
            _ => string.Empty,
        };
    }
}
