namespace WeldeRia.Digging
{
    // Which of the player's keys a hint shows.
    public enum HintKey : byte
    {
        /// <summary>
        /// None means the hint shows no key; values follow declaration order.
        /// </summary>
        None,
        E,
        G,
        Lmb
    }
}
