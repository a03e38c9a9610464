/*
 * Holds one saved item: its stack, plus the position and rotation it had.
 */
using UnityEngine;

namespace WeldeRia.Digging
{
    [System.Serializable]
    public struct SavedItem
    {
        public SavedStack stack;
        public Vector3    position;
        public Quaternion rotation;
    }
}
