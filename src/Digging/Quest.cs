/*
 * Holds one quest's settings as serializable fields; QuestBoard counts progress up to amount and
 * opens shopTier once every quest of that tier is done.
 */
using UnityEngine;

namespace WeldeRia.Digging
{
    /// <summary>The task in the board's list.</summary>
    [System.Serializable]
    public class Quest
    {
        [Tooltip("What the players read; says the whole task, with its number.")]
        public string title;
        public QuestKind kind;

        [Tooltip("DeliverRock: which rock counts.")]
        public RockType rock;
        [Tooltip("BuyItems: items of this tier or better count.")]
        public int itemTier;
        [Tooltip("The shop tier this quest opens together with the others of that tier (1: the second tier).")]
        public int shopTier = 1;
        [Tooltip("How much of what the kind counts is needed.")]
        public int amount = 1;
        /// <summary>
        /// ShiftClosed counts a shift when earned * 100 &gt;= quota * percent, so with 150 and a
        /// quota of 1000, earning 1500 counts.
        /// </summary>
        [Tooltip("BeatQuota: share of the quota to earn in one shift, percent.")]
        public int percent = 150;
    }
}
