namespace WeldeRia.Digging
{
    // What a player can hold in a hand.
    public enum ItemType : byte
    {
        /// <summary>
        /// Values are written out, so reordering members keeps each number.
        /// </summary>
        None = 0,
        Shovel = 1,
        Pickaxe = 2,
        Bucket = 3,
        Scanner = 4,
        Drill = 5,
        Pouch = 6,
    }
}
