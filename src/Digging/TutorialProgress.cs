using UnityEngine;

namespace WeldeRia.Digging
{
    /// <summary>
    /// Progress of the tutorial hints, kept in PlayerPrefs and so shared by
    /// every world on the device:
    ///  - each tip is shown three times and then counted as learned;
    ///  - the guided first shift (FirstShiftGoals) is played only once.
    /// </summary>
    public static class TutorialProgress
    {
        /// <summary>
        /// The key is this prefix plus the enum member's name, so renaming a HintKind member starts
        /// its count from zero.
        /// </summary>
        private const string UsedKey = "tutorial.used.";
        private const string FirstShiftKey = "tutorial.firstShiftDone";

        /// <summary>How many times a tip is shown before it counts as known.</summary>
        public const int LearnedAfter = 3;

        public static bool IsLearned(HintKind kind)
            => PlayerPrefs.GetInt(UsedKey + kind, 0) >= LearnedAfter;

        /// <summary>
        /// Habits the game does again and again: these tips are hidden once
        /// they have been learned.
        /// </summary>
        public static bool HidesWhenLearned(HintKind kind)
            => kind == HintKind.Dig || kind == HintKind.Collect
                || kind == HintKind.Scan || kind == HintKind.LeaveSeat;

        /// <summary>Counts one showing of a tip; from the last one it stays off.</summary>
        public static void Used(HintKind kind)
        {
            // None is never counted.
            if (kind == HintKind.None) return;
            var key = UsedKey + kind;
            var count = PlayerPrefs.GetInt(key, 0);
            // The count is capped at LearnedAfter: once it reaches 3, later showings neither write
            // nor save.
            if (count >= LearnedAfter) return;
            PlayerPrefs.SetInt(key, count + 1);
            // Saved at once so a count survives the game closing without a normal quit.
            PlayerPrefs.Save();
        }

        public static bool FirstShiftDone
        {
            get => PlayerPrefs.GetInt(FirstShiftKey, 0) != 0;
            set
            {
                PlayerPrefs.SetInt(FirstShiftKey, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }
    }
}
