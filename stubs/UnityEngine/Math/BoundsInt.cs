// Stand-in for Unity's BoundsInt (UnityEngine): the maths the game calls, as Unity documents it.
using System;

namespace UnityEngine
{
    // An integer box: max is exclusive, position + size.
    [Serializable]
    public struct BoundsInt
    {
        public Vector3Int position;
        public Vector3Int size;

        public Vector3Int min => position;
        public Vector3Int max => position + size;

        public void SetMinMax(Vector3Int minPosition, Vector3Int maxPosition)
        {
            position = minPosition;
            size = maxPosition - minPosition;
        }
    }
}
