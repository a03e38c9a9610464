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

        public int kind;

        public Vector3 position;
        public Quaternion rotation;

        public SavedStack[] contents;

        // A machine's own title.
        public string name;
    }
}
