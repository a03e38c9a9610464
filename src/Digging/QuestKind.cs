namespace WeldeRia.Digging
{
    // Which kind of goal a quest asks for.
    public enum QuestKind : byte
    {
        /// <summary>
        /// Values are written out, so reordering members keeps each number.
        /// </summary>
        DeliverRock = 0,
        EarnMoney = 1,
        MeetQuota = 2,
        BeatQuota = 3,
        BuyItems = 4
    }
}
