/*
 * Names the subjects a hint can be about, each stored in one byte.
 */
namespace WeldeRia.Digging
{
    // What a hint is about.
    public enum HintKind : byte
    {
        /// <summary>
        /// As value 0, None is what an unset hint kind holds by default.
        /// </summary>
        None,
        TakeItem,
        HandsFull,
        Dig,
        WrongTool,
        Collect,
        BucketFull,
        PutOnBelt,
        Lever,
        Shop,
        Seat,
        BedStore,
        BedTake,
        Vent,
        LeaveSeat,
        Scan,
        Pouch,
        RenameBot,
    }
}
