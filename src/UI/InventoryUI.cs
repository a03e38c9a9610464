/*
 * Keeps the inventory strip and the durability panel in step with the local player's inventory,
 * and shows an aim hint each frame. OnEnable caches the slot elements and labels by name or class,
 * subscribes Refresh to CoopPlayer.LocalInventoryChanged and calls it once so the strip is filled
 * before any change arrives. Refresh redraws every slot and then calls RefreshStatus for the
 * selected slot, which sets the alarm flag. Update reads that flag every frame to blink the panel,
 * then passes the local player's current hint to ShowHint, which rewrites its labels only when the
 * hint differs from the one last drawn.
 */
using System.Collections.Generic;
using WeldeRia.Digging;
using UnityEngine;
using UnityEngine.UIElements;

namespace WeldeRia.UI
{
    /// <summary>
    /// The inventory strip and the durability panel, bound to the local miner's <see cref="CoopPlayer"/>
    /// and rebuilt only when its inventory changes. Built in UI Toolkit.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class InventoryUI : MonoBehaviour
    {
        private const string SlotClass = "slot";
        private const string LockedClass = "slot--locked";
        private const string SelectedClass = "slot--selected";
        private const string CoalCountClass = "slot__count--coal";
        private const string PeatCountClass = "slot__count--peat";
        private const string ShaleCountClass = "slot__count--shale";

        private const string StatusHiddenClass = "status--hidden";
        private const string BucketFillClass = "status__fill--bucket";
        private const string LowFillClass = "status__fill--low";
        private const string FullFillClass = "status__fill--full";
        private const string AlarmClass = "status--alarm";
        private const string BumpClass = "slot--bump";
        private const string FullSlotClass = "slot--full";
        private const string FullCountClass = "slot__count--full";

        private const string HintHiddenClass = "aim-hint--hidden";
        private const string HintWarnClass = "aim-hint--warn";
        private const string HintKeyHiddenClass = "aim-hint__key--hidden";

        /// <summary>
        /// Pairs each item type with its icon class; Refresh turns on the class whose item matches
        /// the slot and turns the rest off, so an item missing from this table gets no icon.
        /// </summary>
        private static readonly (ItemType, string)[] k_IconClasses =
        {
            (ItemType.Shovel, "slot__icon--shovel"),
            (ItemType.Pickaxe, "slot__icon--pickaxe"),
            (ItemType.Bucket, "slot__icon--bucket"),
            (ItemType.Scanner, "slot__icon--scanner"),
            (ItemType.Drill, "slot__icon--drill"),
            (ItemType.Pouch, "slot__icon--pouch"),
        };

        [SerializeField]
        [Tooltip("Cells shown before the player has spawned.")]
        private int startingSlots = 2;

        [SerializeField]
        [Tooltip("A tool's bar turns red at or below this share of its durability.")]
        [Range(0f, 1f)]
        private float lowDurability = 0.2f;

        [SerializeField]
        [Tooltip("The status panel blinks this many times a second while the tool in hand is low.")]
        private float alarmRate = 2.5f;

        [SerializeField]
        [Tooltip("Milliseconds a slot stays swollen after a piece drops into its bucket.")]
        private long bumpMilliseconds = 110L;

        /// <summary>
        /// Cells in document order, so index i here matches the player's slot i.
        /// </summary>
        private readonly List<VisualElement> m_Slots = new List<VisualElement>();
        /// <summary>
        /// Count and item per slot from the previous Refresh, used to detect a bucket gaining
        /// pieces; only the first four slots are tracked.
        /// </summary>
        private readonly int[] m_LastCounts = new int[4];
        private readonly ItemType[] m_LastItems = new ItemType[4];

        private VisualElement m_Status;
        private VisualElement m_StatusFill;
        private Label m_StatusTitle;
        private Label m_StatusValue;
        private bool m_Alarm;

        private VisualElement m_Hint;
        private Label m_HintKey;
        private Label m_HintText;

        /// <summary>
        /// The kind, text and key flag last written to the hint labels, so ShowHint can skip
        /// rewriting them when nothing changed.
        /// </summary>
        private HintKind m_ShownKind;
        private string m_ShownText;
        private bool m_ShownKey;

        private void OnEnable()
        {
            VisualElement root = GetComponent<UIDocument>().rootVisualElement;

            m_Slots.Clear();
            root.Query(className: SlotClass).ToList(m_Slots);

            m_Status = root.Q("status");
            m_StatusFill = root.Q("statusFill");
            m_StatusTitle = root.Q<Label>("statusTitle");
            m_StatusValue = root.Q<Label>("statusValue");

            m_Hint = root.Q("aimHint");
            m_HintKey = root.Q<Label>("aimHintKey");
            m_HintText = root.Q<Label>("aimHintText");
            // Cleared so the first hint after enabling is always written to the labels.
            m_ShownKind = HintKind.None;
            m_ShownText = null;
            m_Hint.AddToClassList(HintHiddenClass);

            CoopPlayer.LocalInventoryChanged += Refresh;
            Refresh();
        }

        private void OnDisable()
        {
            CoopPlayer.LocalInventoryChanged -= Refresh;
        }

        private void Refresh()
        {
            CoopPlayer player = CoopPlayer.Local;
            // With no local player yet, startingSlots cells show as unlocked, but they stay empty.
            int unlocked = player != null ? player.SlotCount : startingSlots;

            for (int i = 0; i < m_Slots.Count; i++)
            {
                VisualElement slot = m_Slots[i];
                // Locked cells and cells with no player read as the default stack, so their icons,
                // counts and full marks are all cleared.
                ItemStack stack = player != null && i < unlocked ? player.GetSlot(i) : default;

                slot.EnableInClassList(LockedClass, i >= unlocked);
                slot.EnableInClassList(SelectedClass, player != null && i == player.SelectedSlot);

                VisualElement icon = slot.Q("icon");
                foreach ((ItemType item, string className) in k_IconClasses)
                {
                    icon.EnableInClassList(className, stack.Item == item);
                }

                Label count = slot.Q<Label>("count");
                bool loadable = stack.Item == ItemType.Bucket;

                count.text = loadable && stack.Count > 0 ? stack.Count.ToString() : string.Empty;
                count.EnableInClassList(CoalCountClass, loadable && stack.Rock == RockType.Coal);
                count.EnableInClassList(PeatCountClass, loadable && stack.Rock == RockType.Peat);
                count.EnableInClassList(ShaleCountClass, loadable && stack.Rock == RockType.Shale);

                // A bucket is marked full only when it holds at least one piece and has reached
                // its MaxCount.
                bool full = loadable && stack.Count > 0 && stack.Count >= stack.MaxCount;
                slot.EnableInClassList(FullSlotClass, full);
                count.EnableInClassList(FullCountClass, full);

                if (i < m_LastCounts.Length)
                {
                    // The bump plays only when the slot held a bucket last time as well, so
                    // picking up a bucket or switching slots does not trigger it; the scheduled
                    // callback removes the class again after bumpMilliseconds.
                    if (loadable && m_LastItems[i] == ItemType.Bucket && stack.Count > m_LastCounts[i])
                    {
                        slot.AddToClassList(BumpClass);
                        slot.schedule.Execute(() => slot.RemoveFromClassList(BumpClass)).ExecuteLater(bumpMilliseconds);
                    }

                    m_LastCounts[i] = stack.Count;
                    m_LastItems[i] = stack.Item;
                }
            }

            RefreshStatus(player != null ? player.GetSlot(player.SelectedSlot) : default);
        }

        private void RefreshStatus(ItemStack held)
        {
            // A MaxCount of zero or less means the held item has neither a capacity nor a
            // durability, so the panel hides and the alarm stays off.
            int max = held.MaxCount;
            m_Status.EnableInClassList(StatusHiddenClass, max <= 0);
            m_Alarm = false;

            if (max <= 0)
            {
                return;
            }

            bool loadable = held.Item == ItemType.Bucket;
            // For example, 3 pieces in a bucket of 10 give a fill of 0.3, so the bar is 30% wide.
            float fill = Mathf.Clamp01((float)held.Count / max);
            // A loaded bucket is titled with its rock's display name, an empty bucket with a fixed
            // label, and any other item with the durability label.
            string kind = loadable ? held.Count > 0 ? held.Rock.DisplayName() : "Ведро" : "Прочность";

            m_StatusTitle.text = held.Tier > 0 ? $"{kind} · {ItemTypeExtensions.TierName(held.Tier)}" : kind;
            m_StatusValue.text = $"{held.Count} / {max}";
            m_StatusFill.style.width = Length.Percent(fill * 100f);

            m_StatusFill.EnableInClassList(BucketFillClass, loadable);
            // For example, a tool at 2 of 10 gives a fill of 0.2, which is at or below the default
            // 0.2, so the bar turns red and the alarm turns on; buckets never count as low.
            m_StatusFill.EnableInClassList(LowFillClass, !loadable && fill <= lowDurability);
            m_StatusFill.EnableInClassList(FullFillClass, loadable && held.Count >= max);

            m_Alarm = !loadable && fill <= lowDurability;
        }

        private void Update()
        {
            // The alarm is lit for the first half of each cycle: at 2.5 blinks a second the cycle
            // lasts 0.4 s, so the class is on for 0.2 s and off for 0.2 s; unscaled time keeps it
            // blinking while the game is paused.
            bool lit = m_Alarm && m_Status != null
                && Mathf.Repeat(Time.unscaledTime * alarmRate, 1f) < 0.5f;

            if (m_Status != null)
            {
                m_Status.EnableInClassList(AlarmClass, lit);
            }

            ShowHint(CoopPlayer.Local != null ? CoopPlayer.Local.Hint : default);
        }

        private void ShowHint(AimHint hint)
        {
            if (m_Hint == null)
            {
                return;
            }

            // A learned hint hides when its kind hides once learned; otherwise it stays without
            // its key. A warning never counts as learned.
            bool learned = !hint.IsEmpty && !hint.Warning && TutorialProgress.IsLearned(hint.Kind);
            // A hint is shown unless it is empty, or it is learned and its kind hides once
            // learned.
            bool shown = !hint.IsEmpty && (!learned || !TutorialProgress.HidesWhenLearned(hint.Kind));

            m_Hint.EnableInClassList(HintHiddenClass, !shown);

            if (!shown)
            {
                return;
            }

            // The key cap is shown only when the hint names a key and its kind is not yet learned.
            bool key = hint.Key != HintKey.None && !learned;

            if (hint.Kind == m_ShownKind && hint.Text == m_ShownText && key == m_ShownKey)
            {
                return;
            }

            m_ShownKind = hint.Kind;
            m_ShownText = hint.Text;
            m_ShownKey = key;

            m_HintText.text = hint.Text;
            m_HintKey.text = AimHint.KeyName(hint.Key);
            m_HintKey.EnableInClassList(HintKeyHiddenClass, !key);
            m_Hint.EnableInClassList(HintWarnClass, hint.Warning);
        }
    }
}
