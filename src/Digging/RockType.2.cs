namespace WeldeRia.Digging
{
    // What kind of rock a piece is.
    public enum RockType : byte
    {
        /// <summary>
        /// Values follow declaration order, so inserting a kind shifts later ones.
        /// </summary>
        Earth,
        Coal,
        Peat,
        Shale
    }
}
