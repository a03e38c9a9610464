// Stand-in for Unity's Rect (UnityEngine): the maths the game calls, as Unity documents it.
using System;

namespace UnityEngine
{
    // x and y are the minimum corner; width and height may be negative, as in Unity.
    [Serializable]
    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;

        public Vector2 center => new Vector2(x + width * 0.5f, y + height * 0.5f);

        // Min edges inclusive, max edges exclusive, like Unity.
        public bool Contains(Vector2 point) =>
            point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
    }
}
