using System;
using UnityEngine;

namespace WeldeRia.Digging
{
    /// <summary>
    /// A player's inventory as stored: the owner, slot count and each slot's stack. One
    /// survivor's hand, by keeping id.
    /// </summary>
    [Serializable]
    public struct SavedInventory
    {
        public string playerId;
        /// <summary>
        /// Kept as the player had it; slots always holds four stacks.
        /// </summary>
        public int slotCount;
        public SavedStack[] slots;
    }
}
