/*
 * Gives a miner's body renderers the texture of a palette entry by writing it into _BaseMap
 * through a MaterialPropertyBlock. The shared materials stay untouched, so miners using the same
 * material can show different colours. Apply changes nothing, and Current keeps its old value,
 * when the palette is empty or the entry has no texture.
 */
using UnityEngine;

namespace WeldeRia.Player
{
    /// <summary>Puts a miner in the colour their player chose.</summary>
    public class MinerOutfit : MonoBehaviour
    {
        /// <summary>The colours this miner's model can be shown in.</summary>
        public OutfitPalette Palette => palette;

        /// <summary>What is on now; -1 before the first Apply.</summary>
        public int Current { get; private set; } = -1;

        [SerializeField] OutfitPalette palette;

        [Tooltip("Renderers that use the miner palette (the body; the helmet keeps its own colors).")]
        [SerializeField] Renderer[] renderers;

        static readonly int BaseMap = Shader.PropertyToID("_BaseMap");

        MaterialPropertyBlock m_Block;

        public void Apply(int index)
        {
            if (palette == null || palette.Count == 0)
            {
                return;
            }

            // An out-of-range index becomes 0, so Apply(7) on a four-colour palette shows and
            // records entry 0.
            index = palette.Clamp(index);
            Texture2D texture = palette[index].texture;
            if (texture == null)
            {
                return;
            }

            // One block is reused across every renderer; reading each renderer's block first keeps
            // its other overrides when the texture is set.
            m_Block ??= new MaterialPropertyBlock();
            foreach (Renderer rend in renderers)
            {
                if (rend == null)
                {
                    continue;
                }

                rend.GetPropertyBlock(m_Block);
                m_Block.SetTexture(BaseMap, texture);
                rend.SetPropertyBlock(m_Block);
            }

            Current = index;
        }
    }
}
