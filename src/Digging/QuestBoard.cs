using WeldeRia.UI;
using Unity.Netcode;
using UnityEngine;

namespace WeldeRia.Digging
{
    /// <summary>
    /// The mine's quest board: the tasks the players are given, the shared
    /// log of how far each has got, and the opening of the shop's tiers.
    ///
    /// The progress is counted on the server and shows on every screen; when a
    /// quest is done, a tier whose quests are all done opens in the shop.
    /// What was open when the work was saved is what opens again next time.
    /// </summary>
    public class QuestBoard : NetworkBehaviour
    {
        public static QuestBoard Instance { get; private set; }

        [Tooltip("Every quest of the game; a shop tier opens when all the quests of that tier are done.")]
        [SerializeField] private Quest[] quests =
        {
            new Quest { title = "Сдать в Мегапечь 60 кусков угля", shopTier = 1,
                        kind = QuestKind.DeliverRock, rock = RockType.Coal, amount = 60 },
            new Quest { title = "Выполнить квоту двух смен", shopTier = 1,
                        kind = QuestKind.MeetQuota, amount = 2 },
            new Quest { title = "Купить в магазине 2 товара", shopTier = 1,
                        kind = QuestKind.BuyItems, itemTier = 0, amount = 2 },
            new Quest { title = "Сдать в Мегапечь 90 кусков торфа", shopTier = 2,
                        kind = QuestKind.DeliverRock, rock = RockType.Peat, amount = 90 },
            new Quest { title = "Заработать 1800 $ за всё время", shopTier = 2,
                        kind = QuestKind.EarnMoney, amount = 1800 },
            new Quest { title = "Перевыполнить квоту смены в полтора раза", shopTier = 2,
                        kind = QuestKind.BeatQuota, percent = 150, amount = 1 },
            new Quest { title = "Купить 3 товара уровня «Среднячок»", shopTier = 2,
                        kind = QuestKind.BuyItems, itemTier = 1, amount = 3 },
        };

        /// <summary>Count per quest, server-controlled.</summary>
        private NetworkList<int> m_Progress;
        private readonly NetworkVariable<byte> m_OpenTier = new NetworkVariable<byte>();

        public event System.Action Changed;

        void Awake()
        {
            // Created before spawning so that Netcode finds the list among this object's network
            // variables.
            m_Progress = new NetworkList<int>();
        }

        public override void OnNetworkSpawn()
        {
            // Load runs before the handlers are attached, so it raises no Changed per item.
            // Loading is null for a fresh mine, which means every quest at 0 and tier 0.
            if (IsServer) Load(SaveSlots.Loading);

            Instance = this;
            m_Progress.OnListChanged += OnProgressChanged;
            m_OpenTier.OnValueChanged += OnTierChanged;
            // One refresh after spawn, covering everything Load filled in before the handlers
            // existed.
            Changed?.Invoke();
        }

        /// <summary>Server: the quests and the open tier as the save has them.</summary>
        public void Load(SaveData save)
        {
            m_Progress.Clear();
            for (int i = 0; i < quests.Length; i++)
            {
                // Matched by index: a save with fewer entries leaves the rest at 0 and extra
                // entries are ignored. Reordering the quests moves saved progress onto other
                // quests.
                int progress = save?.quests != null && i < save.quests.Length
                             ? save.quests[i] : 0;
                // Progress above a lowered amount counts as done, and negative progress counts as
                // none.
                m_Progress.Add(Mathf.Clamp(progress, 0, quests[i].amount));
            }
            // 2 is the highest tier OpenTiers ever opens.
            m_OpenTier.Value = save != null
                             ? (byte)Mathf.Clamp(save.openTier, 0, 2)
                             : (byte)0;
            // Tiers whose quests are all done open even if the saved openTier was lower. The tier
            // is never lowered here.
            OpenTiers();
        }

        public override void OnNetworkDespawn()
        {
            m_Progress.OnListChanged -= OnProgressChanged;
            m_OpenTier.OnValueChanged -= OnTierChanged;
            if (Instance == this) Instance = null;
            Changed?.Invoke();
        }

        /// <summary>
        /// Fires for every list event, including the Clear and each Add of a later Load.
        /// </summary>
        private void OnProgressChanged(NetworkListEvent<int> change) { Changed?.Invoke(); }
        private void OnTierChanged(byte previous, byte current) { Changed?.Invoke(); }

        public int QuestCount => quests.Length;
        public Quest QuestAt(int index) => quests[index];

        /// <summary>
        /// How many tiers of the shop are open to be bought from (0: morning
        /// wares only).  The server sets it; everyone else reads it.
        /// </summary>
        public int OpenTier => IsSpawned ? m_OpenTier.Value : 0;

        /// <summary>Is this tier of the shop open for buying?</summary>
        public bool IsTierOpen(int tier) => tier <= OpenTier;

        /// <summary>What has been counted so far, out of the goal.</summary>
        public int ProgressOf(int index) =>
            IsSpawned && index < m_Progress.Count ? m_Progress[index] : 0;

        public bool IsDone(int index) => ProgressOf(index) >= quests[index].amount;

        /// <summary>"60 / 60", or "1200 / 1800 $" for money.</summary>
        public string ProgressText(int index)
        {
            Quest quest = quests[index];
            // With progress 1200 and amount 1800 this gives "1200 / 1800"; EarnMoney adds " $".
            string text = Mathf.Min(ProgressOf(index), quest.amount) + " / " + quest.amount;
            return quest.kind == QuestKind.EarnMoney ? text + " $" : text;
        }

        // ----- counting: the server calls these when something happens ----

        public void Delivered(RockType rock, int pieces)
        {
            for (int i = 0; i < quests.Length; i++)
                if (quests[i].kind == QuestKind.DeliverRock && quests[i].rock == rock)
                    Advance(i, pieces);
        }

        public void Earned(int money)
        {
            for (int i = 0; i < quests.Length; i++)
                if (quests[i].kind == QuestKind.EarnMoney) Advance(i, money);
        }

        /// <summary>A shift was counted in; <paramref name="quota"/> is that shift's.</summary>
        public void ShiftClosed(int earned, int quota)
        {
            for (int i = 0; i < quests.Length; i++)
            {
                Quest quest = quests[i];
                // A shift of 1500 against a quota of 1000 advances both MeetQuota and a 150
                // percent BeatQuota.
                if (quest.kind == QuestKind.MeetQuota && earned >= quota) Advance(i, 1);
                else if (quest.kind == QuestKind.BeatQuota &&
                         earned * 100 >= quota * quest.percent) Advance(i, 1);
            }
        }

        public void Bought(int tier, int count)
        {
            for (int i = 0; i < quests.Length; i++)
                if (quests[i].kind == QuestKind.BuyItems && tier >= quests[i].itemTier)
                    Advance(i, count);
        }

        private void Advance(int index, int by)
        {
            // Only the spawned server counts, and zero or negative amounts count for nothing.
            if (!IsSpawned || !IsServer || by <= 0) return;

            int amount = quests[index].amount;
            int progress = m_Progress[index];
            // A finished quest stays finished and is never announced twice.
            if (progress >= amount) return;

            m_Progress[index] = Mathf.Min(amount, progress + by);
            // Only the call that completes the quest goes on to open tiers and send the notice.
            if (m_Progress[index] < amount) return;

            byte openedTier = OpenTiers();
            // The index is sent as a byte, so the list holds at most 256 quests.
            QuestDoneRpc((byte)index, openedTier);
        }

        /// <summary>
        /// Opens every next tier whose quests are all done.  Returns the last
        /// tier opened, 0 when none was.
        /// </summary>
        private byte OpenTiers()
        {
            byte opened = 0;
            // Tiers open strictly in order: tier 2 waits for tier 1 even if its own quests are
            // done. If both tiers are done, one call opens both and returns 2.
            while (m_OpenTier.Value < 2 &&
                   AllDone(m_OpenTier.Value + 1))
            {
                m_OpenTier.Value++;
                opened = m_OpenTier.Value;
            }
            return opened;
        }

        /// <summary>True when none of the tier's quests is left undone.</summary>
        private bool AllDone(int tier)
        {
            // A tier with no quests at all counts as done.
            for (int i = 0; i < quests.Length; i++)
                if (quests[i].shopTier == tier && m_Progress[i] < quests[i].amount)
                    return false;
            return true;
        }

        [Rpc(SendTo.Everyone)]
        private void QuestDoneRpc(byte index, byte openedTier)
        {
            // When a tier opened, the notice names the tier instead of the quest.
            HudNotice.Show(openedTier > 0
                         ? "Задания выполнены: в магазине открыт уровень «"
                               + ItemTypeExtensions.TierName(openedTier) + "»"
                         : "Задание выполнено: " + quests[index].title);
        }
    }
}
