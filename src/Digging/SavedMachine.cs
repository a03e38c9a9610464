using System;
using UnityEngine;

namespace WeldeRia.Digging
{
    /// <summary>
    /// A machine in the world: its kind, pose, contents and own name.
    /// </summary>
    [Serializable]
    public struct SavedMachine
    {
        // Values of kind.
        public const int Bot = 0;

        public const int Tractor = 1;

        /// <summary>0: miner, 1: tractor.</summary>
        public int kind;

        public Vector3 position;
        public Quaternion rotation;

        /// <summary>The miner's one bucket; the tractor's six of the bed.</summary>
        public SavedStack[] contents;

        // A machine's own title.
        /// <summary>
        /// Only miners use the name; a tractor's stays null.
        /// </summary>
        public string name;
    }
}
