/*
 * An asset that gives each bucket tier its mesh, materials and the heap's height and radius
 * ranges. BucketFill reads it through Get, which clamps the tier so indices below zero use the
 * first entry and indices past the end use the last.
 */
using UnityEngine;

namespace WeldeRia.Digging
{
    /// <summary>What each bucket looks like, per tier, and how much rock piles up in it.</summary>
    [CreateAssetMenu(menuName = "WeldeRia/Bucket Looks", fileName = "BucketLooks")]
    public class BucketLooks : ScriptableObject
    {
        [Tooltip("One per tier, from the first; a tier past the end looks like the last.")]
        [SerializeField] Tier[] tiers;

        /// <summary>
        /// With three tiers, Get(-1) returns entry 0 and Get(9) returns entry 2.
        /// </summary>
        public Tier Get(int tier) => tiers[Mathf.Clamp(tier, 0, tiers.Length - 1)];

        [System.Serializable]
        public struct Tier
        {
            public Mesh mesh;
            public Material[] materials;

            /// <summary>
            /// x applies with one piece and y when full; BucketFill interpolates between them by
            /// the fill fraction.
            /// </summary>
            [Tooltip("Height of the heap's edge above the bucket's base: with one piece, and when full.")]
            public Vector2 heightRange;

            [Tooltip("Inner radius of the bucket at those two heights.")]
            public Vector2 radiusRange;
        }
    }
}
