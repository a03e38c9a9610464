using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace WeldeRia.Digging
{
    /// <summary>
    /// One of the buttons of the catalogue. The zone is a RectTransform; the
    /// button shows whether it is selected by its tint and whether the pointer
    /// is over it by its sprite.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class ShopButton : MonoBehaviour
    {
        [SerializeField] private ShopAction action;

        [Tooltip("Add: line of the catalogue page. Remove: index of the entry. Tier: the tier.")]
        [SerializeField] private int item;

        [SerializeField] private Image image;

        [SerializeField] private Sprite normalSprite;

        [SerializeField] private Sprite hoverSprite;

        [Tooltip("Tint of a tier tab that is not the open one.")]
        [SerializeField] private Color unselectedColor = new Color(0.80f, 0.79f, 0.75f);

        public ShopAction Action { get { return action; } }
        public int Item { get { return item; } }

        /// <summary>
        /// Whether a point in the world is over the button. Only an active one
        /// can be picked.
        /// </summary>
        public bool Contains(Vector3 worldPoint)
        {
            // A hidden or disabled button never reports a hit, so a closed tab cannot be picked.
            if (!isActiveAndEnabled) return false;
            // The cast holds because RequireComponent keeps a RectTransform on this object.
            RectTransform self = (RectTransform)transform;
            // The point is taken into the button's own space, where rect is measured from the
            // pivot, so the test holds for any pivot, scale or rotation; the Vector2 conversion
            // drops the depth.
            Vector2 local = self.InverseTransformPoint(worldPoint);
            return self.rect.Contains(local);
        }

        /// <summary>Lit while its line is in the open presentation.</summary>
        public void ShowSelected(bool selected)
        {
            // White leaves the sprite as drawn, while the tint darkens it.
            image.color = selected ? Color.white : unselectedColor;
        }

        /// <summary>The hover picture of the button.</summary>
        public void ShowHover(bool hovered)
        {
            image.sprite = hovered ? hoverSprite : normalSprite;
        }
    }

    /// <summary>One line of the catalogue: an item or a machine, in a tier, at a price.</summary>
    [System.Serializable]
    public class ShopEntry
    {
        [Tooltip("What comes out of the pipe. None: no item is sold on this line in this tier.")]
        public WorldItem prefab;

        [Tooltip("A machine sold on this line instead of an item (a bot, the tractor): it is not spat out of the pipe but appears on a free spot by the shop.")]
        public NetworkObject machine;

        [Tooltip("Where delivered machines stand. A machine is delivered only onto a free spot: an order with more machines than free spots is refused, and the cart takes no more than there are spots.")]
        public Transform[] spots;

        [TextArea]
        [Tooltip("What the catalogue says about the machine; an item's note is worked out from the item.")]
        public string note;

        public int tier;
        public int price;

        [Tooltip("The line in the cart; shown while there is at least one in it.")]
        public GameObject cartLine;

        [Tooltip("How many are in the cart.")]
        public Text cartCount;

        [Tooltip("What they cost together.")]
        public Text cartSum;

        public bool Sold { get { return prefab != null || machine != null; } }

        /// <summary>
        /// When both prefab and machine are set, the prefab wins and the line counts as an item,
        /// not a machine.
        /// </summary>
        public bool IsMachine { get { return prefab == null && machine != null; } }

        [Tooltip("A spot is taken while a player, a bot or a tractor is this close to it, metres.")]
        public float spotRadius = 1f;
    }
}
