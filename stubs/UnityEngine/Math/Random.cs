// Stand-in for Unity's Random (UnityEngine): the maths the game calls, as Unity documents it.

namespace UnityEngine
{
    // A seeded System.Random. The default seed is fixed so every run draws the same numbers.
    public static class Random
    {
        static System.Random s_Random = new System.Random(12345);

        public static void InitState(int seed)
        {
            s_Random = new System.Random(seed);
        }

        // 0..1, both ends included.
        public static float value => s_Random.Next(0x01000001) / (float)0x01000000;

        // min..max, both ends included.
        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = value;
            return minInclusive + (maxInclusive - minInclusive) * t;
        }

        // min..max-1; min when they are equal. With max < min it runs min down to max+1.
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive < maxExclusive)
            {
                return s_Random.Next(minInclusive, maxExclusive);
            }
            if (minInclusive > maxExclusive)
            {
                return minInclusive - s_Random.Next(0, minInclusive - maxExclusive);
            }
            return minInclusive;
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f);
                float angle = Range(0f, 2f * Mathf.PI);
                float r = Mathf.Sqrt(1f - z * z);
                return new Vector3(r * Mathf.Cos(angle), r * Mathf.Sin(angle), z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * Mathf.Pow(value, 1f / 3f);

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = Range(0f, 2f * Mathf.PI);
                float r = Mathf.Sqrt(value);
                return new Vector2(r * Mathf.Cos(angle), r * Mathf.Sin(angle));
            }
        }

        // A uniformly distributed rotation (Shoemake's method).
        public static Quaternion rotation
        {
            get
            {
                float u1 = value, u2 = value * 2f * Mathf.PI, u3 = value * 2f * Mathf.PI;
                float a = Mathf.Sqrt(1f - u1), b = Mathf.Sqrt(u1);
                return new Quaternion(a * Mathf.Sin(u2), a * Mathf.Cos(u2), b * Mathf.Sin(u3), b * Mathf.Cos(u3)).normalized;
            }
        }
    }
}
