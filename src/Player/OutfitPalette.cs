using System;
using UnityEngine;

namespace WeldeRia.Player
{
    /// <summary>The colours a miner can be. A player's colour is a number into this list.</summary>
    [CreateAssetMenu(menuName = "WeldeRia/Outfit Palette", fileName = "OutfitPalette")]
    public class OutfitPalette : ScriptableObject
    {
        public int Count => swatches.Length;
        public Swatch this[int index] => swatches[Clamp(index)];

        /// <summary>A number made safe to index with: anything out of range becomes the first.</summary>
        public int Clamp(int index)
        {
            // Out-of-range values fall back to the first swatch rather than the nearest end. A
            // saved index from a longer palette therefore shows the first colour.
            return index < 0 || index >= swatches.Length ? 0 : index;
        }

        [Serializable]
        public struct Swatch
        {
            [Tooltip("Shown in the menu under the swatches.")]
            public string name;
            [Tooltip("Color of the swatch button.")]
            public Color color;
            [Tooltip("Miner palette texture with the shirt in this color.")]
            public Texture2D texture;
        }

        /// <summary>
        /// Starts as an empty array rather than null, so Count is 0 on a fresh asset.
        /// </summary>
        [SerializeField] Swatch[] swatches = Array.Empty<Swatch>();
    }
}
