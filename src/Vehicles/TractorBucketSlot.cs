using WeldeRia.Digging;
using UnityEngine;

namespace WeldeRia.Vehicles
{
    /// <summary>
    /// One bucket model in the tractor's bed. The tractor shows it only while its slot holds a
    /// bucket, and a player aiming at it takes out that very bucket.
    /// </summary>
    public class TractorBucketSlot : MonoBehaviour
    {
        [Tooltip("The slot of the bed this model stands for. Must equal its position in the tractor's bucketSlots: a bucket is taken out by this number but shown by that position.")]
        [SerializeField] private int index;
        [Tooltip("The bucket model: shows the tier and the rock piled in it.")]
        [SerializeField] private BucketFill fill;

        public int Index => index;

        /// <summary>Shows the bucket lying in this slot, as a bucket in the world looks.</summary>
        public void Show(ItemStack bucket)
        {
            fill.Set(bucket);
        }
    }
}
