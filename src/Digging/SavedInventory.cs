using System;
using UnityEngine;

namespace WeldeRia.Digging
{
    /// <summary>
    /// A player's inventory as stored: the owner, slot count and each slot's stack.
    /// </summary>
    [Serializable]
    public struct SavedInventory
    {
        public string playerId;
        public int slotCount;
        public SavedStack[] slots;
    }
}
