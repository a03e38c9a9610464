namespace WeldeRia.Digging
{
    /// <summary>The rocks a chamber is made of.</summary>
    // What kind of rock a piece is.
    public enum RockType : byte
    {
        // Values follow declaration order, so inserting a kind shifts later ones.
        /// <summary>Barren ground; only the shovel and the drill dig it.</summary>
        Earth,
        /// <summary>The main fuel in the mine.</summary>
        Coal,
        /// <summary>A poorer fuel; the pickaxe digs it from the second tier.</summary>
        Peat,
        /// <summary>Oil shale; only the drill digs it.</summary>
        Shale
    }

    /// <summary>
    /// Count must equal the number of enum members; IsValid and DisplayName rely on it.
    /// </summary>
    public static class RockTypeExtensions
    {
        /// <summary>Number of rock types.</summary>
        public const int Count = 4;

        /// <summary>True if the byte names a rock this game uses.</summary>
        public static bool IsValid(byte id) => id < Count;

        /// <summary>
        /// One name per rock in enum order. DisplayName clamps, so an out-of-range value shows the
        /// last name.
        /// </summary>
        private static readonly string[] k_Names =
            { "Земля", "Уголь", "Торф", "Горючий сланец" };

        /// <summary>For the player, not the log.</summary>
        public static string DisplayName(this RockType rock) =>
            k_Names[System.Math.Clamp((int)rock, 0, Count - 1)];
    }
}
