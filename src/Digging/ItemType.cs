namespace WeldeRia.Digging
{
    /// <summary>Things a miner can pick up and use.</summary>
    // What a player can hold in a hand.
    public enum ItemType : byte
    {
        /// <summary>
        /// Values are written out, so reordering members keeps each number.
        /// </summary>
        None = 0,
        /// <summary>Digs earth.</summary>
        Shovel = 1,
        /// <summary>Digs coal, and peat from the second tier.</summary>
        Pickaxe = 2,
        /// <summary>
        /// Carried by a collector: how much rock it gathers at a time.
        /// </summary>
        Bucket = 3,
        Scanner = 4,
        /// <summary>Digs every rock.</summary>
        Drill = 5,
        Pouch = 6,
    }

    /// <summary>
    /// ToolDurability and BucketCapacity repeat the tier-0 entries of the tables below, so the two
    /// must change together.
    /// </summary>
    public static class ItemTypeExtensions
    {
        /// <summary>Durability of a digging tool at the first tier.</summary>
        public const int ToolDurability = 150;

        /// <summary>Capacity of a bucket at the first tier.</summary>
        public const int BucketCapacity = 20;

        /// <summary>Number of upgrade tiers.</summary>
        public const int TierCount = 3;

        /// <summary>How long a digging tool lasts, tier by tier.</summary>
        private static readonly int[] k_ToolDurability = { 150, 300, 600 };

        /// <summary>Roomier at every tier.</summary>
        private static readonly int[] k_BucketCapacity = { 20, 30, 40 };

        /// <summary>How long a tool lasts before it gives out.</summary>
        public static int MaxCount(this ItemType item, int tier = 0)
        {
            // Out-of-range tiers take the nearest one: 5 reads as tier 2, −1 as tier 0.
            tier = System.Math.Clamp(tier, 0, TierCount - 1);
            // All three digging tools share one durability table, the bucket gets its capacity,
            // and anything else gets 0.
            return item.Digs() ? k_ToolDurability[tier]
                 : item == ItemType.Bucket ? k_BucketCapacity[tier]
                 : 0;
        }

        /// <summary>The display name of an upgrade tier.</summary>
        public static string TierName(int tier) =>
            k_TierNames[System.Math.Clamp(tier, 0, TierCount - 1)];
        private static readonly string[] k_TierNames =
            { "Новичок", "Среднячок", "Мастер" };

        /// <summary>Each tier's digging tools dig wider than the last.</summary>
        public static float DigRadiusScale(int tier) =>
            k_DigRadiusScale[System.Math.Clamp(tier, 0, TierCount - 1)];
        /// <summary>
        /// Tier 0 digs at half the full radius, tier 1 at 0.625 and tier 2 at the full radius.
        /// </summary>
        private static readonly float[] k_DigRadiusScale = { 0.5f, 0.625f, 1f };

        /// <summary>True of the three tools that split rock.</summary>
        public static bool Digs(this ItemType item) =>
            item == ItemType.Shovel || item == ItemType.Pickaxe || item == ItemType.Drill;

        /// <summary>
        /// Whether the item can dig the rock: the shovel earth only, the
        /// pickaxe coal, and peat once upgraded, the drill all four.
        /// </summary>
        public static bool CanMine(this ItemType item, int tier, RockType rock)
        {
            switch (item)
            {
                case ItemType.Shovel:  return rock == RockType.Earth;
                // && binds tighter than ||, so coal is dug at any tier and peat only from tier 1.
                // The tier is not clamped here, so any tier above 1 also counts.
                case ItemType.Pickaxe: return rock == RockType.Coal
                                           || rock == RockType.Peat && tier >= 1;
                // The drill ignores both tier and rock.
                case ItemType.Drill:   return true;
                default:               return false;
            }
        }

        /// <summary>The rock the tool is meant for by default.</summary>
        public static RockType DefaultTarget(this ItemType item) =>
            item == ItemType.Pickaxe ? RockType.Coal : RockType.Earth;
    }
}
