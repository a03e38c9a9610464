using System;
using System.Collections.Generic;
using System.IO;
using WeldeRia.Bots;
using WeldeRia.Vehicles;
using Unity.Netcode;
using UnityEngine;

namespace WeldeRia.Digging
{
    /// <summary>The save file of one mine, as it is saved and read back.</summary>
    [Serializable]
    public class SaveData
    {
        /// <summary>Bumped when the layout changes; other versions are refused, not guessed at.</summary>
        public const int CurrentVersion = 1;

        public int version = CurrentVersion;
        /// <summary>ToBinary of when it was saved; for the menu's list, not for game logic.</summary>
        public long savedAt;
        /// <summary>The day the players return to.</summary>
        public int shift = 1;
        public int money;
        /// <summary>Per quest, in the same order as QuestBoard's.</summary>
        public int[] quests = new int[0];
        /// <summary>How many tiers of the shop are open.</summary>
        public int openTier;
        /// <summary>The pits dug into the block: eight bytes a pit, base64.</summary>
        public string digs = "";
        public SavedItem[] items = new SavedItem[0];
        public SavedMachine[] machines = new SavedMachine[0];
        public SavedInventory[] inventories = new SavedInventory[0];

        /// <summary>When it was saved; for the menu's list, not for game logic.</summary>
        public DateTime SavedAt
        {
            get
            {
                // FromBinary throws for ticks outside DateTime's range; such a file then shows
                // DateTime.MinValue.
                try { return DateTime.FromBinary(savedAt); }
                catch (ArgumentException) { return default; }
            }
        }
    }

    /// <summary>A stack as plain numbers, clamped back into range when read.</summary>
    [Serializable]
    public struct SavedStack
    {
        /// <summary>
        /// Plain ints, since JsonUtility writes fields and not ItemStack's properties. ToStack
        /// clamps them: a count of 70000 becomes 65535, tier 5 becomes 2 and negatives become 0.
        /// </summary>
        public int item, rock, tier, count;

        public static SavedStack From(ItemStack stack) => new SavedStack
        {
            item = stack.ItemId, rock = stack.RockId,
            tier = stack.Tier, count = stack.Count,
        };

        public ItemStack ToStack() => new ItemStack
        {
            ItemId = (byte)Mathf.Clamp(item, 0, 255),
            RockId = (byte)Mathf.Clamp(rock, 0, 255),
            Tier = (byte)Mathf.Clamp(tier, 0, 2),
            Count = (ushort)Mathf.Clamp(count, 0, 65535),
        };
    }

    /// <summary>
    /// Two save slots, kept in the game's persistent data folder.
    ///
    /// The file is the whole mine in one JSON: the pits dug into the block,
    /// the dropped items, the machines, the quests, the shop's open tier, the
    /// money, and what each survivor carries.
    /// </summary>
    public static class SaveSlots
    {
        public const int Count = 2;

        /// <summary>
        /// Three shorts (6 bytes), then R and the rock, one byte each.
        /// </summary>
        private const int DigBytes = 8;

        /// <summary>
        /// True from a load or restart until ApplyWorld runs.
        /// </summary>
        private static bool s_WorldPending;
        /// <summary>
        /// What a loss goes back to; null for a fresh mine until MarkStart or Save records one.
        /// </summary>
        private static SaveData s_Checkpoint;

        /// <summary>1-based; 0 - no save is being played (a lobby, the editor).</summary>
        public static int Active { get; private set; }

        /// <summary>The save being loaded right now, for whoever hosts; null for a fresh mine.</summary>
        public static SaveData Loading { get; private set; }

        private static string Folder => Path.Combine(Application.persistentDataPath, "Saves");

        /// <summary>
        /// Slot 1 is "slot1.json" in the Saves folder.
        /// </summary>
        public static string PathOf(int slot) => Path.Combine(Folder, "slot" + slot + ".json");
        public static bool Exists(int slot) => File.Exists(PathOf(slot));

        /// <summary>Reads a slot; a file that will not read counts as no save, with the reason.</summary>
        public static bool TryRead(int slot, out SaveData data, out bool broken)
        {
            data = null;
            broken = false;
            string path = PathOf(slot);
            // A missing file returns false with broken still false, which tells an empty slot
            // apart from an unreadable one.
            if (!File.Exists(path)) return false;
            try
            {
                data = JsonUtility.FromJson<SaveData>(File.ReadAllText(path));
                // Versions below 1 or newer than this build's are refused, and so is a shift below
                // 1.
                if (data == null || data.version < 1 || data.version > SaveData.CurrentVersion
                    || data.shift < 1)
                    throw new InvalidDataException("unknown save format");
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Save] Slot {slot} cannot be read: {e.Message}");
                data = null;
                broken = true;
                return false;
            }
        }

        /// <summary>Starts a mine on a save (<see cref="End"/> when it is over).</summary>
        public static void BeginHost(int slot, SaveData save)
        {
            // Clamped to 1..Count, so any request writes to a real slot; a nonzero Active is what
            // turns saving on.
            Active = Mathf.Clamp(slot, 1, Count);
            Loading = save;
            s_Checkpoint = save;
            // A fresh mine has no world to apply and no checkpoint, which leaves MarkStart free to
            // record one.
            s_WorldPending = save != null;
            s_Inventories.Clear();
            if (save?.inventories != null)
                foreach (SavedInventory inv in save.inventories)
                {
                    // Entries without an id are skipped; with a repeated id, the later entry wins.
                    if (string.IsNullOrEmpty(inv.playerId)) continue;
                    s_Inventories[inv.playerId] = inv;
                }
        }

        public static void End()
        {
            Active = 0;
            Loading = null;
            s_Checkpoint = null;
            s_WorldPending = false;
            s_Inventories.Clear();
        }

        /// <summary>
        /// Once per load, on the server: the scene's own loose items go and the
        /// save's items and machines are spawned instead.
        /// </summary>
        public static void ApplyWorld()
        {
            if (!s_WorldPending) return;
            // Cleared before any early return, so the pending world is used up even when this is
            // not a server.
            s_WorldPending = false;

            SaveData save = Loading;
            // Cleared so the same save is never spawned twice.
            Loading = null;
            if (save == null) return;
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;

            // The scene's own loose items are dropped first.
            foreach (WorldItem item in new List<WorldItem>(WorldItem.All))
                if (item.IsSpawned && item.NetworkObject.InScenePlaced) item.Remove();

            // On a first load only the scene's own items were removed above; a restart has already
            // removed them all.
            if (save.items != null)
                foreach (SavedItem saved in save.items)
                {
                    // Matched by item type; a type with no network prefab is skipped with a
                    // warning from FindPrefab.
                    WorldItem prefab = FindPrefab<WorldItem>(c => c.Item == saved.stack.ToStack().Item);
                    if (prefab == null) continue;
                    WorldItem item = UnityEngine.Object.Instantiate(prefab, saved.position, Rotation(saved.rotation));
                    // Spawned with destroyWithScene set, so it goes when the scene unloads.
                    item.NetworkObject.Spawn(true);
                    item.SetContent(saved.stack.ToStack());
                }

            if (save.machines != null)
                foreach (SavedMachine machine in save.machines)
                {
                    SavedStack[] contents = machine.contents ?? new SavedStack[0];
                    // The saved point for a miner is its Home; the object is placed 0.05 above it.
                    Vector3 at = machine.position + Vector3.up * 0.05f;
                    // Kinds other than 0 and 1 are skipped.
                    if (machine.kind == SavedMachine.Bot)
                    {
                        MinerBot prefab = FindPrefab<MinerBot>(c => true);
                        if (prefab == null) continue;
                        MinerBot miner = UnityEngine.Object.Instantiate(prefab, at, Rotation(machine.rotation));
                        miner.NetworkObject.Spawn(true);
                        // With no saved contents the bucket stays as the prefab has it.
                        if (contents.Length > 0) miner.RestoreBucket(contents[0].ToStack());
                        miner.RestoreNickname(machine.name);
                    }
                    else if (machine.kind == SavedMachine.Tractor)
                    {
                        Tractor prefab = FindPrefab<Tractor>(c => true);
                        if (prefab == null) continue;
                        Tractor tractor = UnityEngine.Object.Instantiate(prefab, at, Rotation(machine.rotation));
                        tractor.NetworkObject.Spawn(true);
                        // Restores as many bed slots as were saved; Capture always writes six.
                        for (int slot = 0; slot < contents.Length; slot++)
                            tractor.RestoreBedSlot(slot, contents[slot].ToStack());
                    }
                }

            // The save's shift and money are only logged here.
            Debug.Log($"[Save] Slot {Active} loaded: shift {save.shift}, {save.money} $, " +
                      $"{save.items?.Length ?? 0} items, {save.machines?.Length ?? 0} machines.");
        }

        /// <summary>
        /// The hands to restore for a survivor who joins this mine, by their
        /// keeping id; removed when taken, so one id is one keeping.
        /// </summary>
        public static bool TakeInventory(string playerId, out SavedInventory inventory)
        {
            inventory = default;
            if (Active == 0 || string.IsNullOrEmpty(playerId)) return false;
            if (!s_Inventories.TryGetValue(playerId, out inventory)) return false;
            // Removed once taken, so a second join with the same id gets nothing back.
            s_Inventories.Remove(playerId);
            return true;
        }

        /// <summary>Records the hands a survivor is taken out with, for the next save.</summary>
        /// <param name="dropped">
        /// True when they went home dropped: they come back to the start kit.
        /// </param>
        public static void KeepInventory(CoopPlayer player, bool dropped = false)
        {
            // The VoiceId is the key; a player without one is not recorded.
            if (Active == 0 || player == null || string.IsNullOrEmpty(player.VoiceId)) return;
            SavedInventory inventory = Inventory(player);
            // The slot count is kept; only the contents are replaced with the start kit.
            if (dropped)
            {
                // What they owned was left in the dark; they come back to the start kit.
                for (int slot = 0; slot < inventory.slots.Length; slot++)
                    inventory.slots[slot] = SavedStack.From(CoopPlayer.StartingStack(slot));
            }
            s_Inventories[player.VoiceId] = inventory;
        }

        /// <summary>
        /// Records the point a loss goes back to, once, when there is none yet
        /// and no loaded world is still waiting to be applied.
        /// </summary>
        public static void MarkStart(int shift)
        {
            // Not while a loaded world waits, or the checkpoint would capture the scene before the
            // save's world is spawned.
            if (Active == 0 || s_Checkpoint != null || s_WorldPending) return;
            s_Checkpoint = Capture(shift);
        }

        /// <summary>
        /// The characters have lost: the world goes back to the last checkpoint,
        /// which <paramref name="save"/> is.  Server only.
        /// </summary>
        public static bool BeginRestart(out SaveData save)
        {
            // The out value is set even when the method returns false.
            save = s_Checkpoint;
            NetworkManager nm = NetworkManager.Singleton;
            if (Active == 0 || save == null || nm == null || !nm.IsServer) return false;

            // The checkpoint object stays in s_Checkpoint, so a later loss goes back to the same
            // point.
            Loading = save;
            s_WorldPending = true;
            // Hands recorded since the checkpoint are dropped in favour of the checkpoint's own.
            s_Inventories.Clear();
            if (save.inventories != null)
                foreach (SavedInventory inv in save.inventories)
                {
                    if (string.IsNullOrEmpty(inv.playerId)) continue;
                    s_Inventories[inv.playerId] = inv;
                }

            // The machines, the loose pieces and the items go; the checkpoint's
            // are spawned again by ApplyWorld.
            foreach (Tractor tractor in UnityEngine.Object.FindObjectsByType<Tractor>())
                if (tractor.IsSpawned) tractor.NetworkObject.Despawn();
            foreach (MinerBot miner in UnityEngine.Object.FindObjectsByType<MinerBot>())
                if (miner.IsSpawned) miner.NetworkObject.Despawn();
            // Walks a copy of the list so despawning cannot change the collection while it is
            // enumerated.
            foreach (ResourcePiece piece in new List<ResourcePiece>(ResourcePiece.All))
                if (piece != null && piece.IsSpawned) piece.NetworkObject.Despawn();

            // Every item goes here, not only in-scene ones; ApplyWorld then spawns the
            // checkpoint's items.
            foreach (WorldItem item in new List<WorldItem>(WorldItem.All))
                if (item != null) item.Remove();

            Debug.Log($"[Save] The game is lost: back to shift {save.shift} of slot {Active}.");
            return true;
        }

        /// <summary>
        /// Writes the slot with the players coming back on the given shift; the
        /// written save is also the checkpoint a loss goes back to.
        /// </summary>
        public static bool Save(int nextShift)
        {
            if (Active == 0) return false;

            // The checkpoint moves to this capture even if writing the file fails.
            SaveData save = Capture(nextShift);
            s_Checkpoint = save;
            try
            {
                Directory.CreateDirectory(Folder);
                string path = PathOf(Active);
                string temp = path + ".tmp";
                // Writing to a temporary file first means a failed write leaves the old slot file
                // intact.
                File.WriteAllText(temp, JsonUtility.ToJson(save));
                // File.Replace needs the destination to exist, so the first save of a slot moves
                // the file into place.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
                Debug.Log($"[Save] Slot {Active} written: shift {save.shift}, {save.money} $.");
                return true;
            }
            catch (Exception e) { Debug.LogException(e); return false; }
        }

        /// <summary>The whole shared mine as a save.</summary>
        private static SaveData Capture(int nextShift)
        {
            SaveData save = new SaveData();
            // ToBinary of a local time keeps its Kind, so SavedAt reads it back as local.
            save.savedAt = DateTime.Now.ToBinary();
            save.shift = nextShift;

            MegaFurnace furnace = MegaFurnace.Instance;
            // With no furnace, the money is saved as 0.
            if (furnace != null) save.money = furnace.Money;

            QuestBoard board = QuestBoard.Instance;
            // With no board, the quests are saved empty and the tier as 0.
            if (board != null)
            {
                save.quests = new int[board.QuestCount];
                for (int i = 0; i < save.quests.Length; i++) save.quests[i] = board.ProgressOf(i);
                save.openTier = board.OpenTier;
            }

            DigCube cube = DigCube.Instance;
            if (cube != null) save.digs = EncodeDigs(cube.Ops);

            List<SavedItem> items = new List<SavedItem>();
            foreach (WorldItem item in WorldItem.All)
                if (item.IsSpawned)
                    items.Add(new SavedItem { stack = SavedStack.From(item.Content),
                        position = item.transform.position, rotation = item.transform.rotation });
            save.items = items.ToArray();

            List<SavedMachine> machines = new List<SavedMachine>();
            foreach (MinerBot miner in UnityEngine.Object.FindObjectsByType<MinerBot>())
                if (miner.IsSpawned)
                    machines.Add(new SavedMachine { kind = SavedMachine.Bot, position = miner.Home,
                        rotation = miner.transform.rotation,
                        contents = new[] { SavedStack.From(miner.Bucket) }, name = miner.Nickname });
            foreach (Tractor tractor in UnityEngine.Object.FindObjectsByType<Tractor>())
                if (tractor.IsSpawned)
                {
                    // The bed is always six slots; a tractor's name is not saved.
                    SavedStack[] bed = new SavedStack[Tractor.BedSlots];
                    for (int slot = 0; slot < bed.Length; slot++)
                        bed[slot] = SavedStack.From(tractor.GetBedSlot(slot));
                    machines.Add(new SavedMachine { kind = SavedMachine.Tractor, position = tractor.transform.position,
                        rotation = tractor.transform.rotation, contents = bed });
                }
            save.machines = machines.ToArray();

            // A survivor who has not been online in this mine since it was loaded
            // still owns what was recorded before.
            Dictionary<string, SavedInventory> keeps = new Dictionary<string, SavedInventory>(s_Inventories);
            foreach (CoopPlayer player in CoopPlayer.All)
                if (player.IsSpawned && !string.IsNullOrEmpty(player.VoiceId))
                    keeps[player.VoiceId] = Inventory(player);
            // Order does not matter, since entries are looked up by id.
            save.inventories = new List<SavedInventory>(keeps.Values).ToArray();

            return save;
        }

        private static SavedInventory Inventory(CoopPlayer player)
        {
            // Four slots are always recorded, whatever SlotCount is.
            SavedStack[] slots = new SavedStack[4];
            for (int slot = 0; slot < slots.Length; slot++) slots[slot] = SavedStack.From(player.GetSlot(slot));
            return new SavedInventory { playerId = player.VoiceId, slotCount = player.SlotCount, slots = slots };
        }

        /// <summary>Eight bytes a pit: x, y, z as little-endian shorts, R, rock.</summary>
        private static string EncodeDigs(IReadOnlyList<DigOp> ops)
        {
            // Three pits make 24 bytes, which is 32 base64 characters.
            byte[] raw = new byte[ops.Count * DigBytes];
            for (int i = 0; i < ops.Count; i++)
            {
                DigOp op = ops[i];
                int at = i * DigBytes;
                // Coordinates must fit in a short, -32768..32767; X = 300 is written as 0x2C,
                // 0x01.
                WriteShort(raw, at, op.X);
                WriteShort(raw, at + 2, op.Y);
                WriteShort(raw, at + 4, op.Z);
                raw[at + 6] = op.R;
                raw[at + 7] = op.RockId;
            }
            return Convert.ToBase64String(raw);
        }

        /// <summary>The pits the file says, ready to be dug back.</summary>
        public static List<DigOp> DecodeDigs(SaveData save)
        {
            List<DigOp> ops = new List<DigOp>();
            if (save == null || string.IsNullOrEmpty(save.digs)) return ops;

            byte[] raw;
            // Unreadable digs leave the block whole, but the rest of the save still loads.
            try { raw = Convert.FromBase64String(save.digs); }
            catch (FormatException) { Debug.LogWarning("[Save] The digs of the save cannot be read; the block starts whole."); return ops; }

            // Trailing bytes that fall short of a full eight are ignored.
            for (int at = 0; at + DigBytes <= raw.Length; at += DigBytes)
                ops.Add(new DigOp { X = ReadShort(raw, at), Y = ReadShort(raw, at + 2),
                    Z = ReadShort(raw, at + 4), R = raw[at + 6], RockId = raw[at + 7] });
            return ops;
        }

        private static void WriteShort(byte[] bytes, int at, short value)
        {
            bytes[at] = (byte)value;
            bytes[at + 1] = (byte)(value >> 8);
        }

        /// <summary>
        /// The short cast restores the sign: 0xFE, 0xFF reads back as -2.
        /// </summary>
        private static short ReadShort(byte[] bytes, int at) => (short)(bytes[at] | (bytes[at + 1] << 8));

        /// <summary>Rotations that were never filled in become the identity.</summary>
        private static Quaternion Rotation(Quaternion saved) =>
            saved.x == 0f && saved.y == 0f && saved.z == 0f && saved.w == 0f
            ? Quaternion.identity : saved.normalized;

        /// <summary>The network prefab of a kind of object, found in the network config.</summary>
        internal static T FindPrefab<T>(Func<T, bool> match) where T : Component
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null) return null;
            foreach (NetworkPrefab entry in nm.NetworkConfig.Prefabs.Prefabs)
            {
                if (entry.Prefab == null) continue;
                // The first prefab that matches wins; miners and tractors take the first one with
                // the component.
                if (entry.Prefab.TryGetComponent(out T component) && match(component)) return component;
            }
            Debug.LogWarning($"[Save] No network prefab with {typeof(T).Name} for a saved object.");
            return null;
        }

        /// <summary>Servers only; one mine.</summary>
        private static readonly Dictionary<string, SavedInventory> s_Inventories = new Dictionary<string, SavedInventory>();
    }
}
