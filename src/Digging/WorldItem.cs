using System.Collections.Generic;
using WeldeRia.Audio;
using WeldeRia.UI;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.Serialization;

namespace WeldeRia.Digging
{
    /// <summary>
    /// An item lying in the world under physics. Items that fall off the world
    /// come back to the base; items placed in the scene come back to their home
    /// when the session ends. Its authority is the server that spawned it.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class WorldItem : NetworkBehaviour
    {
        [SerializeField] ItemType item;
        [Tooltip("An item that falls below this height (through the rock or off the world) is brought back to the base.")]
        [FormerlySerializedAs("killHeight")]
        [SerializeField] float fallHeight = -30f;
        [Tooltip("Height above a spawn point of the base at which a fallen item comes back, metres.")]
        [SerializeField] float returnHeight = 1.5f;
        [Tooltip("How far around the spawn point it may come back, metres, so items brought back do not pile up.")]
        [SerializeField] float returnSpread = 1f;
        [Tooltip("Looks of the item, one per tier; a tier past the end shows the last one. Empty: one look for all tiers.")]
        [SerializeField] Renderer[] tierModels;
        [Tooltip("Buckets only: shows what is inside.")]
        [SerializeField] BucketFill bucketFill;

        /// <summary>
        /// Written by the server only.
        /// </summary>
        readonly NetworkVariable<ItemStack> m_Content = new NetworkVariable<ItemStack>();

        /// <summary>
        /// What this item is carried as or sold as.
        /// </summary>
        public ItemType Item => item;

        /// <summary>
        /// The item as it lies here: its kind, tier and contents.
        /// </summary>
        public ItemStack Content
        {
            get
            {
                ItemStack stack = m_Content.Value;
                // The kind always comes from this object's serialized field, whatever id the
                // network value holds.
                stack.ItemId = (byte)item;
                return stack;
            }
        }

        /// <summary>
        /// Every spawned item.
        /// </summary>
        public static readonly List<WorldItem> All = new List<WorldItem>();
        /// <summary>
        /// Scene-placed items, kept from Awake to OnDestroy, including while they are despawned and
        /// hidden.
        /// </summary>
        static readonly List<WorldItem> s_Placed = new List<WorldItem>();
        Rigidbody m_Body;
        NetworkTransform m_NetworkTransform;
        Renderer[] m_Renderers;
        Collider[] m_Colliders;
        bool m_Placed;
        Vector3 m_HomePosition;
        Quaternion m_HomeRotation;
        bool m_ContentSet;

        void Awake()
        {
            m_Body = GetComponent<Rigidbody>();
            m_NetworkTransform = GetComponent<NetworkTransform>();
            m_Renderers = GetComponentsInChildren<Renderer>(true);
            m_Colliders = GetComponentsInChildren<Collider>(true);
            // Items that exist before the network is listening are placed in the scene
            // and keep a home to come back to.
            NetworkManager manager = NetworkManager.Singleton;
            // Decided once: no manager, or one not yet listening, means the item came with the
            // loaded scene. Run-time spawns happen while the manager listens.
            m_Placed = manager == null || !manager.IsListening;
            if (!m_Placed)
            {
                return;
            }
            m_HomePosition = transform.position;
            m_HomeRotation = transform.rotation;
            s_Placed.Add(this);
        }

        public override void OnDestroy()
        {
            s_Placed.Remove(this);
            base.OnDestroy();
        }

        public override void OnNetworkSpawn()
        {
            // Placed items restart empty every session. Run-time spawns keep any content set
            // through SetContent before spawning.
            if (IsServer && (m_Placed || !m_ContentSet))
            {
                // Placed items, and those whose content was not set, start empty.
                m_Content.Value = ItemStack.Of(item, 0);
            }
            All.Add(this);
            m_Content.OnValueChanged += OnContentChanged;
            SetShown(true);
        }

        public override void OnNetworkDespawn()
        {
            All.Remove(this);
            m_Content.OnValueChanged -= OnContentChanged;
            // During shutdown the item stays shown, and ResetPlacedItems then moves it home.
            if (m_Placed && !NetworkManager.ShutdownInProgress)
            {
                // Despawned while the session goes on: hidden until the placed
                // items are reset when the session ends.
                SetShown(false);
            }
        }

        /// <summary>
        /// Puts every placed item that is not spawned back at its home.
        /// </summary>
        public static void ResetPlacedItems()
        {
            foreach (WorldItem placed in s_Placed)
            {
                // Destroyed entries can linger in the list; Unity's null check skips them. Spawned
                // items are left where they are.
                if (placed != null && !placed.IsSpawned)
                {
                    placed.ResetHome();
                }
            }
        }

        void ResetHome()
        {
            transform.SetPositionAndRotation(m_HomePosition, m_HomeRotation);
            // The rigidbody pose is set too, so physics does not carry it on from the old spot.
            m_Body.position = m_HomePosition;
            m_Body.rotation = m_HomeRotation;
            // Velocities are written only for non-kinematic bodies, which are the ones physics
            // moves.
            if (!m_Body.isKinematic)
            {
                m_Body.linearVelocity = Vector3.zero;
                m_Body.angularVelocity = Vector3.zero;
            }
            // The next host must set the content itself.
            m_ContentSet = false;
            SetShown(true);
        }

        void OnContentChanged(ItemStack previous, ItemStack current)
        {
            ShowContent(Content);
        }

        void ShowContent(ItemStack content)
        {
            if (tierModels.Length > 0)
            {
                // Tier 5 with three models shows index 2; a negative tier shows the first.
                int shown = Mathf.Clamp(content.Tier, 0, tierModels.Length - 1);
                for (int i = 0; i < tierModels.Length; i++)
                {
                    tierModels[i].enabled = i == shown;
                }
            }
            if (bucketFill == null)
            {
                return;
            }
            bucketFill.Set(content);
        }

        void SetShown(bool shown)
        {
            foreach (Collider colliderComponent in m_Colliders)
            {
                colliderComponent.enabled = shown;
            }
            foreach (Renderer rendererComponent in m_Renderers)
            {
                rendererComponent.enabled = shown;
            }
            if (shown)
            {
                // Before spawning there is no network content, so an empty stack of this kind is
                // shown.
                ShowContent(IsSpawned ? Content : ItemStack.Of(item, 0));
            }
        }

        /// <summary>
        /// Server only: the item goes away - for good when it was spawned at run
        /// time, but a placed one comes back at its home when the session ends.
        /// </summary>
        public void Remove()
        {
            if (!IsSpawned)
            {
                return;
            }
            // Placed items are despawned but kept so they can be reset; run-time ones are
            // destroyed.
            NetworkObject.Despawn(destroy: m_Placed == false);
        }

        /// <summary>
        /// Server only: sets what the item holds.
        /// </summary>
        public void SetContent(ItemStack stack)
        {
            // This flag keeps OnNetworkSpawn from emptying content that was set before spawning.
            m_ContentSet = true;
            m_Content.Value = stack;
        }

        /// <summary>
        /// Server only: a throw starts the thing moving.
        /// </summary>
        public void Launch(Vector3 velocity, Vector3 angularVelocity)
        {
            m_Body.linearVelocity = velocity;
            m_Body.angularVelocity = angularVelocity;
        }

        void ReturnToBase()
        {
            // A failed lookup falls back to the world origin.
            if (!PlayerSpawnPoints.TryGet((ulong)Random.Range(0, 8),
                out Vector3 position, out Quaternion rotation))
            {
                position = Vector3.zero;
            }
            // Spread out around the spawn point, so many items do not come back into one heap.
            Vector2 spread = Random.insideUnitCircle * returnSpread;
            // With spread 1 and height 1.5, the item lands within 1 m sideways and 1.5 m above the
            // point.
            position += new Vector3(spread.x, returnHeight, spread.y);
            rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);

            if (!m_Body.isKinematic)
            {
                m_Body.linearVelocity = Vector3.zero;
                m_Body.angularVelocity = Vector3.zero;
            }
            // NetworkTransform syncs on its own after this: no RPC to tell the clients.
            if (m_NetworkTransform != null)
            {
                m_NetworkTransform.Teleport(position, rotation, transform.localScale);
            }
            else
            {
                transform.SetPositionAndRotation(position, rotation);
            }
            // Keeps the rigidbody from still working on the old spot.
            m_Body.position = position;
            m_Body.rotation = rotation;
        }

        void FixedUpdate()
        {
            if (!IsSpawned || !IsServer)
            {
                return;
            }
            if (transform.position.y < fallHeight)
            {
                // A kinematic item is held in place and is not brought back.
                if (!m_Body.isKinematic)
                {
                    ReturnToBase();
                    return;
                }
            }
            // The furnace pulls in items near it and takes them.
            MegaFurnace megaFurnace = MegaFurnace.Instance;
            // Runs after the fall check. A removed item skips Rattle.
            if (megaFurnace != null && megaFurnace.PullDebris(m_Body))
            {
                Remove();
                return;
            }
            ShiftManager manager = ShiftManager.Instance;
            if (manager != null)
            {
                manager.Rattle(m_Body);
            }
        }
    }
}
