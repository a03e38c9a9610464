// The start: part of the scene (see Scene.cs).
using System.Collections.Generic;
using WeldeRia.Digging;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace WeldeRia.Example
{
    public sealed partial class Scene
    {
        // The catalogue's lines, the same in every tier: the items, then the machines.
        private static readonly string[] k_LineNames =
            { "Лопата", "Кирка", "Бур", "Ведро", "Сканер", "Подсумок", "Робот-шахтёр", "Трактор" };
        private static readonly ItemType[] k_LineItems =
            { ItemType.Shovel, ItemType.Pickaxe, ItemType.Drill, ItemType.Bucket, ItemType.Scanner, ItemType.Pouch };
        private const int BotLine = 6;
        private const int TractorLine = 7;

        /// <summary>
        /// What each tier sells on each line, in dollars; 0: not sold there. Tools of the first
        /// tier cost a few tens (a shift's quota is 40 to 360 $), machines a few hundred; the drill
        /// waits for the third tier, as the furnace's shale note says.
        /// </summary>
        private static readonly int[,] k_Prices =
        {
            { 20, 30, 0, 15, 40, 35, 0, 0 },
            { 45, 70, 0, 35, 0, 0, 300, 0 },
            { 90, 140, 220, 70, 0, 0, 0, 500 },
        };

        // The pictures of every shop button, blank placeholders.
        private Sprite m_ButtonSprite;
        private Sprite m_ButtonHoverSprite;

        /// <summary>The hall beside the block: floor, shifts, furnace, shop, quests and where players appear.</summary>
        private void BuildHall()
        {
            Transform hall = Make("Hall").transform;
            Box("Floor", hall, new Vector3(80f, -0.5f, 32f), new Vector3(32f, 1f, 64f));
            Light[] lamps =
            {
                Make("HallLamp 1", hall, new Vector3(72f, 7f, 20f), typeof(Light)).GetComponent<Light>(),
                Make("HallLamp 2", hall, new Vector3(84f, 7f, 44f), typeof(Light)).GetComponent<Light>(),
            };

            GameObject shifts = Make("ShiftManager", null, default, typeof(NetworkObject), typeof(ShiftManager));
            Shifts = shifts.GetComponent<ShiftManager>();
            BuildFurnace(lamps);
            Wire(Shifts, "furnace", Furnace, "rumbleAudio", Source(shifts, true), "eventAudio", Source(shifts));

            BuildShop();
            Quests = Make("QuestBoard", null, default, typeof(NetworkObject), typeof(QuestBoard)).GetComponent<QuestBoard>();
            Watchdog = Make("ConnectionWatchdog", null, default, typeof(NetworkObject), typeof(ConnectionWatchdog))
                .GetComponent<ConnectionWatchdog>();
            BuildSpawnPoints();

            // The first shift's guide starts with "take the bucket": one waits by the spawn points.
            Place(ItemPrefabs[(int)ItemType.Bucket], new Vector3(71f, 0.3f, 32f), hall);
        }

        /// <summary>
        /// A placed item: a clone of its prefab that lies in the scene from the start, a root of its
        /// own. It is cloned under an inactive object so it wakes with the rest of the scene.
        /// </summary>
        private void Place(WorldItem prefab, Vector3 position, Transform inactive)
        {
            WorldItem item = Object.Instantiate(prefab, position, Quaternion.identity, inactive);
            item.name = prefab.name;
            item.gameObject.SetActive(false);
            item.transform.SetParent(null);
            m_Roots.Add(item.gameObject);
        }

        /// <summary>Four points facing the rock face, one per player.</summary>
        private void BuildSpawnPoints()
        {
            GameObject go = Make("PlayerSpawnPoints", null, default, typeof(PlayerSpawnPoints));
            var points = new Transform[4];
            for (int i = 0; i < points.Length; i++)
            {
                points[i] = Make("Spawn " + (i + 1), go.transform, new Vector3(70f, 0.05f, 26f + 4f * i)).transform;
                points[i].localRotation = Quaternion.Euler(0f, 270f, 0f);
            }
            Wire(go.GetComponent<PlayerSpawnPoints>(), "points", points);
        }

        // ---------------------------------------------------------------------
        // The furnace.
        // ---------------------------------------------------------------------

        /// <summary>
        /// The furnace at (88, 0, 40), the end of its belt. The intake trigger is on the furnace's
        /// own object, which has no body, so the furnace hears of every bucket that rides in; the
        /// belt is a child with its own kinematic body, running from x 80 to 88.
        /// </summary>
        private void BuildFurnace(Light[] hallLamps)
        {
            GameObject go = Make("MegaFurnace", null, new Vector3(88f, 0f, 40f), typeof(NetworkObject), typeof(MegaFurnace));
            Furnace = go.GetComponent<MegaFurnace>();
            Transform t = go.transform;
            // The intake fills the mouth between the belt's end and the firebox, over the belt's
            // height: a bucket is paid as it rides off the end, not while still on the belt, where
            // its bot, seeing it empty, could find no way to it.
            var intake = go.AddComponent<BoxCollider>();
            intake.isTrigger = true;
            intake.center = new Vector3(0.5f, 1.3f, 0f);
            intake.size = new Vector3(1f, 1.4f, 1.6f);

            // The firebox stands just past the belt's end, so an emptied bucket drops to the floor
            // between the two, where a bot can fetch it.
            GameObject firebox = Box("Firebox", t, new Vector3(3.5f, 2.5f, 0f), new Vector3(5f, 5f, 6f));
            Box("Chimney", t, new Vector3(4.5f, 7f, 0f), new Vector3(1.2f, 4f, 1.2f));
            var smoke = Make("ChimneySmoke", t, new Vector3(4.5f, 9.2f, 0f), typeof(ParticleSystem)).GetComponent<ParticleSystem>();

            GameObject mouth = Make("Mouth", t, new Vector3(0.8f, 1.4f, 0f));
            var fireLight = Make("FireLight", mouth.transform, default, typeof(Light)).GetComponent<Light>();
            ParticleSystem paidBurst = EmitOnly("PaidBurst", mouth.transform);
            ParticleSystem suctionDust = EmitOnly("SuctionDust", mouth.transform);

            Rigidbody belt = BuildBelt(t, out Transform[] slats);
            GameObject lamp = Box("RunningLamp", t, new Vector3(-5.6f, 1.3f, -1.5f), new Vector3(0.15f, 0.15f, 0.15f), false);
            lamp.AddComponent<Light>();
            FurnaceLever lever = BuildLever(t, new Vector3(-5f, 0f, -1.5f));

            // The bot stands beside the belt's start, facing it, and puts its bucket just above it.
            Transform botLoadPoint = Make("BotLoadPoint", t, new Vector3(-7.2f, 0f, -1.6f)).transform;
            Transform beltLoadPoint = Make("BeltLoadPoint", t, new Vector3(-7.2f, 1f, 0f)).transform;

            var volume = Make("SuctionVolume", t, default, typeof(Volume)).GetComponent<Volume>();
            GameObject cable = Make("PowerCable", t, default, typeof(CableCurrent));
            Renderer wire = Box("Cable", cable.transform, new Vector3(6.2f, 2.5f, 0f), new Vector3(0.12f, 5f, 0.12f), false)
                .GetComponent<Renderer>();
            Wire(cable.GetComponent<CableCurrent>(), "furnace", Furnace, "cable", new[] { wire });

            Wire(Furnace,
                "shifts", Shifts,
                "belt", belt,
                "slats", slats,
                "runningLamp", lamp,
                "lever", lever,
                "botLoadPoint", botLoadPoint,
                "beltLoadPoint", beltLoadPoint,
                "mouth", mouth.transform,
                "fireAudio", Source(firebox, true),
                "conveyorAudio", Source(belt.gameObject, true),
                "leverAudio", Source(lever.gameObject),
                "intakeAudio", Source(mouth),
                "suctionAudio", Source(mouth, true),
                "paidBurst", paidBurst,
                "chimneySmoke", smoke,
                "fireLight", fireLight,
                "lowTimeLights", hallLamps,
                "suctionDust", suctionDust,
                "suctionVolume", volume);
        }

        /// <summary>
        /// The belt: a kinematic body centred on its 8 m, turned with the furnace (its right is +X),
        /// whose child box is the surface things ride on, top at 0.8 m. The slats lie on it one
        /// belt length / 8 apart, as the furnace's wrap of them needs. The static frame under it
        /// keeps walkers from passing beneath the belt.
        /// </summary>
        private Rigidbody BuildBelt(Transform furnace, out Transform[] slats)
        {
            GameObject go = Make("Belt", furnace, new Vector3(-4f, 0f, 0f), typeof(Rigidbody));
            var belt = go.GetComponent<Rigidbody>();
            belt.isKinematic = true;
            Box("BeltSurface", go.transform, new Vector3(0f, 0.7f, 0f), new Vector3(8f, 0.2f, 1.2f));
            Box("BeltFrame", furnace, new Vector3(-4f, 0.3f, 0f), new Vector3(8f, 0.6f, 1.2f));
            slats = new Transform[8];
            for (int i = 0; i < slats.Length; i++)
                slats[i] = Box("Slat " + (i + 1), go.transform, new Vector3(-4f + i, 0.81f, 0f), new Vector3(0.08f, 0.02f, 1.1f), false).transform;
            return belt;
        }

        /// <summary>The lever by the belt: the collider the player aims at, and the handle that leans.</summary>
        private FurnaceLever BuildLever(Transform furnace, Vector3 position)
        {
            GameObject go = Make("Lever", furnace, position, typeof(FurnaceLever));
            var aim = go.AddComponent<BoxCollider>();
            aim.center = new Vector3(0f, 0.8f, 0f);
            aim.size = new Vector3(0.5f, 1.6f, 0.5f);
            Box("Housing", go.transform, new Vector3(0f, 0.5f, 0f), new Vector3(0.4f, 1f, 0.3f), false);
            Transform handle = Make("Handle", go.transform, new Vector3(0f, 1f, 0f)).transform;
            Box("Grip", handle, new Vector3(0f, 0.4f, 0f), new Vector3(0.08f, 0.8f, 0.08f), false);
            var lever = go.GetComponent<FurnaceLever>();
            Wire(lever, "furnace", Furnace, "handle", handle);
            return lever;
        }

        // ---------------------------------------------------------------------
        // The shop.
        // ---------------------------------------------------------------------

        /// <summary>
        /// The terminal at (76, 0, 10), its screen facing +Z into the hall: a world-space canvas of
        /// 800 x 500 units, 2 x 1.25 m, on the front face of the monitor's box, which the player's
        /// aim hits. The delivery pipe stands on the viewer's right (-X), the machines' spots on the
        /// free floor to the +X side.
        /// </summary>
        private void BuildShop()
        {
            m_ButtonSprite = new Sprite { name = "Button" };
            m_ButtonHoverSprite = new Sprite { name = "Button hover" };
            GameObject go = Make("ShopTerminal", null, new Vector3(76f, 0f, 10f), typeof(NetworkObject), typeof(ShopTerminal));
            Shop = go.GetComponent<ShopTerminal>();
            Transform t = go.transform;
            GameObject monitor = Box("Monitor", t, new Vector3(0f, 1.5f, -0.1f), new Vector3(2.1f, 1.35f, 0.2f));
            Box("Stand", t, new Vector3(0f, 0.41f, -0.1f), new Vector3(0.5f, 0.82f, 0.3f));

            // Canvas space: x right, y up, the rect centred on the screen's origin; it reads from
            // +Z, so it is turned half round.
            RectTransform screen = Make("Screen", t, new Vector3(0f, 1.5f, 0.001f), typeof(RectTransform)).GetComponent<RectTransform>();
            screen.localRotation = Quaternion.Euler(0f, 180f, 0f);
            screen.localScale = Vector3.one * 0.0025f;
            screen.sizeDelta = new Vector2(800f, 500f);

            var buttons = new List<ShopButton>();
            var tabs = new ShopButton[ItemTypeExtensions.TierCount];
            for (int tier = 0; tier < tabs.Length; tier++)
                tabs[tier] = Button("Tab " + (tier + 1), screen, 10f + 160f * tier, 10f, 150f, 40f,
                    ShopAction.Tier, tier, ItemTypeExtensions.TierName(tier), buttons);
            Label("BalanceLabel", screen, 510f, 10f, 100f, 40f, "Баланс:");
            Text balance = Label("Balance", screen, 610f, 10f, 90f, 40f);
            Text clock = Label("Clock", screen, 710f, 10f, 80f, 40f);

            // The catalogue page: one row per line, top to bottom, anchored at the page's top left.
            RectTransform page = Panel("Catalogue", screen, 10f, 60f, 480f, 350f);
            int lineCount = k_LineNames.Length;
            var lines = new GameObject[lineCount];
            var notes = new Text[lineCount];
            var prices = new Text[lineCount];
            for (int i = 0; i < lineCount; i++)
            {
                RectTransform row = Panel("Line " + (i + 1), page, 0f, 2f + 42f * i, 480f, 40f);
                lines[i] = row.gameObject;
                Label("Name", row, 0f, 0f, 110f, 40f, k_LineNames[i]);
                notes[i] = Label("Note", row, 110f, 0f, 230f, 40f);
                prices[i] = Label("Price", row, 345f, 0f, 70f, 40f);
                Button("Add", row, 420f, 5f, 55f, 30f, ShopAction.Add, i, "+", buttons);
            }

            RectTransform locked = Panel("Locked", screen, 10f, 60f, 480f, 350f);
            Text lockedTitle = Label("Title", locked, 0f, 0f, 480f, 40f);
            var lockedQuests = new Text[4];
            var lockedProgress = new Text[lockedQuests.Length];
            for (int i = 0; i < lockedQuests.Length; i++)
            {
                lockedQuests[i] = Label("Quest " + (i + 1), locked, 0f, 50f + 40f * i, 360f, 36f);
                lockedProgress[i] = Label("Progress " + (i + 1), locked, 370f, 50f + 40f * i, 110f, 36f);
            }

            Text status = Label("Status", screen, 10f, 420f, 480f, 70f);
            RectTransform cart = Panel("Cart", screen, 510f, 60f, 280f, 350f);
            Label("Title", cart, 0f, 0f, 280f, 28f, "Корзина");
            GameObject empty = Label("Empty", cart, 0f, 32f, 280f, 28f, "Корзина пуста").gameObject;
            ShopEntry[] entries = Entries(lineCount, cart, buttons);
            Label("TotalLabel", cart, 0f, 322f, 160f, 28f, "Итого:");
            Text total = Label("Total", cart, 160f, 322f, 120f, 28f);
            Button("Clear", screen, 510f, 430f, 130f, 50f, ShopAction.Clear, 0, "Очистить", buttons);
            Button("Order", screen, 660f, 430f, 130f, 50f, ShopAction.Order, 0, "Заказать", buttons);
            // Last, so it is drawn over everything; its pivot is its tip.
            RectTransform pointer = Panel("Pointer", screen, 0f, 0f, 16f, 24f);
            pointer.gameObject.AddComponent<Image>();

            // The pipe on the viewer's right spits the items out into the hall (+Z).
            Box("Pipe", t, new Vector3(-1.5f, 1.5f, -0.1f), new Vector3(0.4f, 3f, 0.4f));
            GameObject pipeMouth = Make("PipeMouth", t, new Vector3(-1.5f, 0.9f, 0.45f));
            ParticleSystem puff = EmitOnly("PipePuff", pipeMouth.transform);

            Wire(Shop,
                "entries", entries,
                "tierTabs", tabs,
                "lines", lines,
                "lineNotes", notes,
                "linePrices", prices,
                "lockedPanel", locked.gameObject,
                "lockedTitle", lockedTitle,
                "lockedQuests", lockedQuests,
                "lockedProgress", lockedProgress,
                "screen", screen,
                "pointer", pointer,
                "buttons", buttons.ToArray(),
                "emptyCartLabel", empty,
                "totalText", total,
                "balanceText", balance,
                "statusText", status,
                "clockText", clock,
                "pipeMouth", pipeMouth.transform,
                "screenAudio", Source(monitor),
                "pipeAudio", Source(pipeMouth),
                "pipePuff", puff);
        }

        /// <summary>
        /// The catalogue's entries, tier-major, each line of each tier; a sold one gets its line in
        /// the cart, one under another, with its Remove button.
        /// </summary>
        private ShopEntry[] Entries(int lineCount, RectTransform cart, List<ShopButton> buttons)
        {
            Transform[] botSpots = Spots("BotSpot", new Vector3(80f, 0f, 5f), new Vector3(82f, 0f, 5f), new Vector3(84f, 0f, 5f));
            Transform[] tractorSpots = Spots("TractorSpot", new Vector3(88f, 0f, 8f));
            var entries = new ShopEntry[ItemTypeExtensions.TierCount * lineCount];
            int cartLines = 0;
            for (int tier = 0; tier < ItemTypeExtensions.TierCount; tier++)
            for (int line = 0; line < lineCount; line++)
            {
                int index = tier * lineCount + line;
                var entry = new ShopEntry { tier = tier };
                entries[index] = entry;
                if (k_Prices[tier, line] == 0)
                    continue;
                entry.price = k_Prices[tier, line];
                if (line == BotLine)
                {
                    entry.machine = BotPrefab.GetComponent<NetworkObject>();
                    entry.spots = botSpots;
                    entry.note = "Сам собирает куски породы в ведро и везёт его на ленту Мегапечи.";
                }
                else if (line == TractorLine)
                {
                    entry.machine = TractorPrefab.GetComponent<NetworkObject>();
                    entry.spots = tractorSpots;
                    entry.note = "Бурит любую породу и возит вёдра в кузове. Сесть за руль: E.";
                }
                else
                {
                    entry.prefab = ItemPrefabs[(int)k_LineItems[line]];
                }

                RectTransform row = Panel("CartLine " + (cartLines + 1), cart, 0f, 32f + 20f * cartLines++, 280f, 20f);
                entry.cartLine = row.gameObject;
                Label("Name", row, 0f, 0f, 150f, 20f, k_LineNames[line] + " · " + ItemTypeExtensions.TierName(tier));
                entry.cartCount = Label("Count", row, 150f, 0f, 45f, 20f);
                entry.cartSum = Label("Sum", row, 195f, 0f, 60f, 20f);
                Button("Remove", row, 258f, 1f, 20f, 18f, ShopAction.Remove, index, "−", buttons);
            }
            return entries;
        }

        /// <summary>Where delivered machines stand: free floor by the shop, facing into the hall.</summary>
        private Transform[] Spots(string name, params Vector3[] positions)
        {
            var spots = new Transform[positions.Length];
            for (int i = 0; i < spots.Length; i++)
                spots[i] = Make(name + " " + (i + 1), Shop.transform, positions[i] - Shop.transform.position).transform;
            return spots;
        }

        /// <summary>
        /// A rectangle of the screen: x, y from its parent's top left corner, right and down, in
        /// canvas units; anchored and pivoted at its own top left.
        /// </summary>
        private RectTransform Panel(string name, Transform parent, float x, float y, float width, float height)
        {
            var rect = Make(name, parent, default, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(x, -y);
            return rect;
        }

        private Text Label(string name, Transform parent, float x, float y, float width, float height, string text = "")
        {
            var label = Panel(name, parent, x, y, width, height).gameObject.AddComponent<Text>();
            label.text = text;
            return label;
        }

        /// <summary>A button of the screen with its picture and caption; every one goes on the terminal's list.</summary>
        private ShopButton Button(string name, Transform parent, float x, float y, float width, float height,
            ShopAction action, int item, string caption, List<ShopButton> all)
        {
            RectTransform rect = Panel(name, parent, x, y, width, height);
            var image = rect.gameObject.AddComponent<Image>();
            image.sprite = m_ButtonSprite;
            Label("Caption", rect, 0f, 0f, width, height, caption);
            var button = rect.gameObject.AddComponent<ShopButton>();
            Wire(button, "action", action, "item", item, "image", image,
                "normalSprite", m_ButtonSprite, "hoverSprite", m_ButtonHoverSprite);
            all.Add(button);
            return button;
        }
    }
}
