// The start: part of the scene (see Scene.cs). The network manager and what it spawns: the player,
// the items lying in the world, the miner bot and the tractor, with the outfit palette and the
// looks of the buckets they share.
using System.Collections.Generic;
using WeldeRia.Audio;
using WeldeRia.Bots;
using WeldeRia.Digging;
using WeldeRia.Player;
using WeldeRia.Vehicles;
using Unity.Netcode;
using Unity.Netcode.Components;
using Unity.Services.Vivox.AudioTaps;
using UnityEngine;

namespace WeldeRia.Example
{
    public sealed partial class Scene
    {
        /// <summary>The player's own colliders: Ignore Raycast, which CoopPlayer's aim skips.</summary>
        private const int PlayerBodyLayer = 2;

        /// <summary>Items lying in the world: MinerBot's itemMask.</summary>
        private const int DroppedItemLayer = 7;

        /// <summary>
        /// The bots' own layer, off MinerBot's obstacle and sight masks, so a bot's body never
        /// blocks its own way or view.
        /// </summary>
        private const int BotLayer = 8;

        /// <summary>Shared by every bucket model: the item, the bot's and the tractor's bed.</summary>
        private BucketLooks m_BucketLooks;
        private Material[] m_RockPaints;
        private Mesh m_HeapMesh;

        private void BuildNetwork()
        {
            Network = Make("NetworkManager", null, Vector3.zero, typeof(NetworkManager)).GetComponent<NetworkManager>();
            Palette = BuildPalette();
            PlayerPrefab = BuildPlayer();
            ItemPrefabs = new WorldItem[(int)ItemType.Pouch + 1];
            foreach (ItemType type in new[] { ItemType.Shovel, ItemType.Pickaxe, ItemType.Bucket, ItemType.Scanner, ItemType.Drill, ItemType.Pouch })
                ItemPrefabs[(int)type] = BuildItem(type);
            BotPrefab = BuildBot();
            TractorPrefab = BuildTractor();

            Network.NetworkConfig.PlayerPrefab = PlayerPrefab;
            Network.AddNetworkPrefab(PlayerPrefab);
            foreach (WorldItem item in ItemPrefabs)
            {
                if (item != null)
                    Network.AddNetworkPrefab(item.gameObject);
            }
            Network.AddNetworkPrefab(BotPrefab.gameObject);
            Network.AddNetworkPrefab(TractorPrefab.gameObject);
        }

        // ---------------------------------------------------------------------
        // The outfit palette.
        // ---------------------------------------------------------------------

        private static OutfitPalette BuildPalette()
        {
            var palette = ScriptableObject.CreateInstance<OutfitPalette>();
            return Wire(palette, "swatches", new[]
            {
                Swatch("Оранжевый", new Color(1f, 0.55f, 0.1f)),
                Swatch("Синий", new Color(0.15f, 0.35f, 0.85f)),
                Swatch("Зелёный", new Color(0.2f, 0.65f, 0.25f)),
                Swatch("Красный", new Color(0.8f, 0.15f, 0.15f)),
                Swatch("Жёлтый", new Color(0.95f, 0.85f, 0.2f)),
                Swatch("Серый", new Color(0.5f, 0.5f, 0.5f)),
            });
        }

        /// <summary>A colour with a blank texture standing in for the miner palette texture.</summary>
        private static OutfitPalette.Swatch Swatch(string name, Color color)
            => new OutfitPalette.Swatch { name = name, color = color, texture = new Texture2D(4, 4) { name = name } };

        // ---------------------------------------------------------------------
        // The player.
        // ---------------------------------------------------------------------

        /// <summary>
        /// The miner of one player: the mover on the root, the look pivot at eye height with the
        /// camera under it, the ragdoll body on a child (the player hides it when swallowed) and
        /// the voice on an inactive child. Every part is on the player's own layer.
        /// </summary>
        private GameObject BuildPlayer()
        {
            GameObject player = Prefab("Player", typeof(CharacterController), typeof(NetworkObject), typeof(NetworkTransform), typeof(CoopPlayer));
            var mover = player.GetComponent<CharacterController>();
            mover.height = 1.8f;
            mover.radius = 0.35f;
            mover.center = new Vector3(0f, 0.9f, 0f);

            Transform head = Make("LookPivot", player.transform, new Vector3(0f, 1.6f, 0f)).transform;
            GameObject eye = Make("Camera", head, Vector3.zero, typeof(Camera), typeof(CameraJuice));
            var view = eye.GetComponent<Camera>();
            CameraJuice juice = Wire(eye.GetComponent<CameraJuice>(), "view", view);

            ActiveRagdoll body = BuildRagdoll(player.transform, eye.transform, out List<Renderer> skin);
            MinerOutfit outfit = Wire(body.gameObject.AddComponent<MinerOutfit>(), "palette", Palette, "renderers", skin.ToArray());

            GameObject voiceObject = Make("Voice", player.transform, new Vector3(0f, 1.6f, 0f), typeof(VivoxParticipantTap));
            Source(voiceObject);
            PlayerVoice voice = Wire(voiceObject.AddComponent<PlayerVoice>(), "tap", voiceObject.GetComponent<VivoxParticipantTap>());
            voiceObject.SetActive(false);

            // The flashlight on the head, and its bounce in the player's hierarchy.
            GameObject flashlight = Make("Flashlight", eye.transform, Vector3.zero, typeof(Light), typeof(BounceLight));
            var spot = flashlight.GetComponent<Light>();
            spot.type = LightType.Spot;
            var bounce = Make("Bounce", player.transform, Vector3.zero, typeof(Light)).GetComponent<Light>();
            bounce.type = LightType.Point;
            Wire(flashlight.GetComponent<BounceLight>(), "source", spot, "bounce", bounce);

            Wire(player.GetComponent<CoopPlayer>(),
                "view", view, "juice", juice, "head", head, "body", body, "outfit", outfit, "voice", voice);
            SetLayerDeep(player.transform, PlayerBodyLayer);
            return player;
        }

        /// <summary>
        /// The physical body: a kinematic pelvis and ten limbs on joints, standing on the root's
        /// origin and facing +Z. Each limb's Y runs along it towards the next joint, as the arm
        /// solver expects; the hold poses are measured from the root at rest.
        /// </summary>
        private ActiveRagdoll BuildRagdoll(Transform root, Transform view, out List<Renderer> skin)
        {
            skin = new List<Renderer>();
            GameObject body = Make("Body", root, Vector3.zero, typeof(ActiveRagdoll));
            GameObject hips = Make("Hips", body.transform, new Vector3(0f, 0.95f, 0f), typeof(Rigidbody), typeof(BoxCollider));
            hips.GetComponent<Rigidbody>().isKinematic = true;
            var hipsCollider = hips.GetComponent<BoxCollider>();
            hipsCollider.size = new Vector3(0.32f, 0.2f, 0.2f);
            skin.Add(Box("HipsModel", hips.transform, Vector3.zero, hipsCollider.size, false).GetComponent<MeshRenderer>());

            // Limbs hang down: turned half round Z, their Y points down and X out to the left.
            Quaternion down = Quaternion.Euler(0f, 0f, 180f);
            var joints = new ConfigurableJoint[10];
            joints[0] = Bone("Chest", hips.transform, new Vector3(0f, 0.1f, 0f), Quaternion.identity, new Vector3(0.36f, 0.4f, 0.22f), skin);
            joints[1] = Bone("Head", joints[0].transform, new Vector3(0f, 0.45f, 0f), Quaternion.identity, new Vector3(0.22f, 0.25f, 0.24f), skin);
            joints[2] = Bone("UpperArmL", joints[0].transform, new Vector3(-0.22f, 0.38f, 0f), down, new Vector3(0.09f, 0.3f, 0.09f), skin);
            joints[3] = Bone("LowerArmL", joints[2].transform, new Vector3(0f, 0.3f, 0f), Quaternion.identity, new Vector3(0.08f, 0.26f, 0.08f), skin);
            joints[4] = Bone("UpperArmR", joints[0].transform, new Vector3(0.22f, 0.38f, 0f), down, new Vector3(0.09f, 0.3f, 0.09f), skin);
            joints[5] = Bone("LowerArmR", joints[4].transform, new Vector3(0f, 0.3f, 0f), Quaternion.identity, new Vector3(0.08f, 0.26f, 0.08f), skin);
            joints[6] = Bone("UpperLegL", hips.transform, new Vector3(-0.1f, -0.05f, 0f), down, new Vector3(0.13f, 0.45f, 0.13f), skin);
            joints[7] = Bone("LowerLegL", joints[6].transform, new Vector3(0f, 0.45f, 0f), Quaternion.identity, new Vector3(0.11f, 0.4f, 0.11f), skin);
            joints[8] = Bone("UpperLegR", hips.transform, new Vector3(0.1f, -0.05f, 0f), down, new Vector3(0.13f, 0.45f, 0.13f), skin);
            joints[9] = Bone("LowerLegR", joints[8].transform, new Vector3(0f, 0.45f, 0f), Quaternion.identity, new Vector3(0.11f, 0.4f, 0.11f), skin);

            Transform handL = Make("HandL", joints[3].transform, new Vector3(0f, 0.26f, 0f)).transform;
            Transform handR = Make("HandR", joints[5].transform, new Vector3(0f, 0.26f, 0f)).transform;
            Transform footL = Make("FootL", joints[7].transform, new Vector3(0f, 0.42f, 0f)).transform;
            Transform footR = Make("FootR", joints[9].transform, new Vector3(0f, 0.42f, 0f)).transform;
            skin.Add(Box("FootLModel", footL, new Vector3(0f, 0.02f, 0.06f), new Vector3(0.1f, 0.06f, 0.24f), false).GetComponent<MeshRenderer>());
            skin.Add(Box("FootRModel", footR, new Vector3(0f, 0.02f, 0.06f), new Vector3(0.1f, 0.06f, 0.24f), false).GetComponent<MeshRenderer>());

            Transform holds = Make("Holds", body.transform, Vector3.zero).transform;
            Wire(body.GetComponent<ActiveRagdoll>(),
                "hips", hips.GetComponent<Rigidbody>(),
                "handL", handL, "handR", handR, "footL", footL, "footR", footR,
                "fingersL", Fingers(handL), "fingersR", Fingers(handR),
                "joints", joints,
                "holds", new[]
                {
                    HandleHold("Shovel", holds, view, new Vector3(0.22f, 1.1f, 0.05f), new Vector3(0.22f, 0.95f, 0.25f), 120f,
                        new Vector3(0.15f, 0.85f, 0.45f), 150f, 0.1f, 0.55f, 110f, 15f, 12f),
                    HandleHold("Pickaxe", holds, view, new Vector3(0.45f, 0.8f, 0.06f), new Vector3(0.2f, 0.95f, 0.3f), 20f,
                        new Vector3(0.1f, 0.95f, 0.5f), 115f, 0.08f, 0.3f, 20f, 20f, 10f),
                    BucketHold(holds, view),
                    HandleHold("Scanner", holds, view, new Vector3(0.08f, 0.25f, 0.12f), new Vector3(0.25f, 1.05f, 0.35f), 60f,
                        null, 0f, 0.05f, 0f, 60f, 0f, 0f),
                    HandleHold("Drill", holds, view, new Vector3(0.15f, 0.7f, 0.15f), new Vector3(0.2f, 1.0f, 0.3f), 90f,
                        null, 0f, 0.05f, 0.4f, 90f, 0f, 0f),
                    HandleHold("Pouch", holds, view, new Vector3(0.2f, 0.15f, 0.1f), new Vector3(0.25f, 0.95f, 0.3f), 0f,
                        null, 0f, 0.05f, 0f, 0f, 0f, 0f),
                });
            return body.GetComponent<ActiveRagdoll>();
        }

        /// <summary>
        /// One limb: a body on a joint, hung from its parent's body (the stand-in's joint carries
        /// it with its transform parent), a small collider along its Y and a box to see (the
        /// renderers the outfit paints).
        /// </summary>
        private ConfigurableJoint Bone(string name, Transform parent, Vector3 position, Quaternion rotation, Vector3 size, List<Renderer> skin)
        {
            GameObject bone = Make(name, parent, position, typeof(Rigidbody), typeof(ConfigurableJoint), typeof(BoxCollider));
            bone.transform.localRotation = rotation;
            var collider = bone.GetComponent<BoxCollider>();
            collider.center = new Vector3(0f, size.y * 0.5f, 0f);
            collider.size = size;
            skin.Add(Box(name + "Model", bone.transform, collider.center, size, false).GetComponent<MeshRenderer>());
            return bone.GetComponent<ConfigurableJoint>();
        }

        /// <summary>Two finger bones of a hand, side by side past the palm; they curl about their X.</summary>
        private Transform[] Fingers(Transform hand)
        {
            return new[]
            {
                Make(hand.name + "Index", hand, new Vector3(0.025f, 0.09f, 0f)).transform,
                Make(hand.name + "Ring", hand, new Vector3(-0.025f, 0.09f, 0f)).transform,
            };
        }

        /// <summary>
        /// The pose of a thing held by a handle along its Y: carried (and struck, if swung) in the
        /// root's space, tipped forward by a pitch in degrees; the right grip, and the left for a
        /// two-handed thing, that far along the handle with Z along it. Its visual, a box of the
        /// thing with the pivot at the handle's end, rests under the camera where its own player
        /// sees it.
        /// </summary>
        private ActiveRagdoll.HoldPose HandleHold(string name, Transform holds, Transform view, Vector3 size,
            Vector3 carried, float carriedPitch, Vector3? struck, float struckPitch,
            float gripR, float gripL, float viewPitch, float swingLean, float swingCrouch)
        {
            Transform anchor = Make(name + "Anchor", holds, carried).transform;
            anchor.localRotation = Quaternion.Euler(carriedPitch, 0f, 0f);
            Transform strike = null;
            if (struck.HasValue)
            {
                strike = Make(name + "Strike", holds, struck.Value).transform;
                strike.localRotation = Quaternion.Euler(struckPitch, 0f, 0f);
            }
            Quaternion alongHandle = Quaternion.LookRotation(Vector3.up, Vector3.back);
            Transform rightGrip = Make(name + "GripR", anchor, new Vector3(0f, gripR, 0f)).transform;
            rightGrip.localRotation = alongHandle;
            Transform leftGrip = null;
            if (gripL > 0f)
            {
                leftGrip = Make(name + "GripL", anchor, new Vector3(0f, gripL, 0f)).transform;
                leftGrip.localRotation = alongHandle;
            }
            Transform visual = Make(name + "Visual", view, new Vector3(0.28f, -0.3f, 0.35f)).transform;
            visual.localRotation = Quaternion.Euler(viewPitch, 0f, 0f);
            Box(name + "Model", visual, new Vector3(0f, size.y * 0.5f, 0f), size, false);

            return new ActiveRagdoll.HoldPose
            {
                anchor = anchor,
                strike = strike,
                rightGrip = rightGrip,
                leftGrip = leftGrip,
                visual = visual,
                firstPersonGripR = gripR,
                firstPersonGripL = gripL,
                swingLean = swingLean,
                swingCrouch = swingCrouch,
            };
        }

        /// <summary>
        /// The bucket is carried in front at the waist, pressed between open palms on its sides:
        /// fingers forward, the backs of the hands outward. Its pivot is its base.
        /// </summary>
        private ActiveRagdoll.HoldPose BucketHold(Transform holds, Transform view)
        {
            Transform anchor = Make("BucketAnchor", holds, new Vector3(0f, 0.7f, 0.4f)).transform;
            Transform rightGrip = Make("BucketGripR", anchor, new Vector3(0.18f, 0.2f, 0f)).transform;
            rightGrip.localRotation = Quaternion.LookRotation(Vector3.forward, Vector3.right);
            Transform leftGrip = Make("BucketGripL", anchor, new Vector3(-0.18f, 0.2f, 0f)).transform;
            leftGrip.localRotation = Quaternion.LookRotation(Vector3.forward, Vector3.left);
            Transform visual = Make("BucketVisual", view, new Vector3(0f, -0.75f, 0.45f)).transform;
            Box("BucketModel", visual, new Vector3(0f, 0.2f, 0f), new Vector3(0.34f, 0.4f, 0.34f), false);

            return new ActiveRagdoll.HoldPose
            {
                anchor = anchor,
                rightGrip = rightGrip,
                leftGrip = leftGrip,
                visual = visual,
                firstPersonAtGrips = true,
                palms = true,
            };
        }

        // ---------------------------------------------------------------------
        // Items in the world.
        // ---------------------------------------------------------------------

        /// <summary>
        /// An item lying in the world: its body and collider on the root, on the items' layer.
        /// A tool has a box of itself per tier; the bucket's tiers are the models of its fill.
        /// </summary>
        private WorldItem BuildItem(ItemType type)
        {
            GameObject go = Prefab(type.ToString(), typeof(Rigidbody), typeof(NetworkObject), typeof(NetworkTransform), typeof(WorldItem));
            var item = Wire(go.GetComponent<WorldItem>(), "item", type);
            if (type == ItemType.Bucket)
            {
                // The model's own box collider follows the tier's mesh.
                BucketFill fill = BucketModel("Model", go.transform, new Vector3(0f, -0.2f, 0f), true);
                Wire(item, "tierModels", new Renderer[0], "bucketFill", fill);
            }
            else
            {
                Vector3 size = ItemSize(type);
                var collider = go.AddComponent<BoxCollider>();
                collider.size = size;
                var tiers = new Renderer[ItemTypeExtensions.TierCount];
                for (int tier = 0; tier < tiers.Length; tier++)
                    tiers[tier] = Box("Tier" + tier, go.transform, Vector3.zero, size, false).GetComponent<MeshRenderer>();
                Wire(item, "tierModels", tiers);
            }
            Knocks(go);
            SetLayerDeep(go.transform, DroppedItemLayer);
            return item;
        }

        /// <summary>The placeholder size of a tool lying on the floor.</summary>
        private static Vector3 ItemSize(ItemType type) => type switch
        {
            ItemType.Shovel => new Vector3(0.25f, 0.08f, 1.2f),
            ItemType.Pickaxe => new Vector3(0.5f, 0.08f, 0.85f),
            ItemType.Scanner => new Vector3(0.12f, 0.1f, 0.28f),
            ItemType.Drill => new Vector3(0.2f, 0.2f, 0.7f),
            _ => new Vector3(0.25f, 0.12f, 0.2f),
        };

        /// <summary>
        /// A bucket model: its mesh and materials come from the tier (the origin is its base),
        /// with the heap of rock inside, hidden while it is empty.
        /// </summary>
        private BucketFill BucketModel(string name, Transform parent, Vector3 position, bool collider)
        {
            BucketLooks looks = BucketLooksAsset();
            BucketLooks.Tier first = looks.Get(0);
            GameObject go = Make(name, parent, position, typeof(MeshFilter), typeof(MeshRenderer));
            go.GetComponent<MeshFilter>().sharedMesh = first.mesh;
            go.GetComponent<MeshRenderer>().sharedMaterials = first.materials;
            if (collider)
            {
                var box = go.AddComponent<BoxCollider>();
                box.center = first.mesh.bounds.center;
                box.size = first.mesh.bounds.size;
            }
            GameObject heap = Make("Heap", go.transform, new Vector3(0f, first.heightRange.x, 0f), typeof(MeshFilter), typeof(MeshRenderer));
            heap.GetComponent<MeshFilter>().sharedMesh = m_HeapMesh;
            heap.SetActive(false);
            return Wire(go.AddComponent<BucketFill>(),
                "looks", looks,
                "heap", heap.transform,
                "heapRenderer", heap.GetComponent<MeshRenderer>(),
                "earthMaterial", m_RockPaints[0],
                "coalMaterial", m_RockPaints[1],
                "peatMaterial", m_RockPaints[2],
                "shaleMaterial", m_RockPaints[3]);
        }

        /// <summary>
        /// The looks of the three bucket tiers, each a little bigger, and the heap and rock
        /// materials every bucket shares; made once.
        /// </summary>
        private BucketLooks BucketLooksAsset()
        {
            if (m_BucketLooks != null)
                return m_BucketLooks;
            var tiers = new BucketLooks.Tier[ItemTypeExtensions.TierCount];
            for (int i = 0; i < tiers.Length; i++)
            {
                float width = 0.3f + 0.04f * i;
                float height = 0.35f + 0.05f * i;
                tiers[i] = new BucketLooks.Tier
                {
                    mesh = BoxMesh("Bucket" + i, new Vector3(width, height, width), new Vector3(0f, height * 0.5f, 0f)),
                    materials = new[] { Paint("Bucket" + i) },
                    heightRange = new Vector2(0.05f, height - 0.02f),
                    radiusRange = new Vector2(width * 0.35f, width * 0.45f),
                };
            }
            m_BucketLooks = Wire(ScriptableObject.CreateInstance<BucketLooks>(), "tiers", tiers);
            m_RockPaints = new[] { Paint("Earth"), Paint("Coal"), Paint("Peat"), Paint("Shale") };
            // Radius 1, flat: its scale is its radius.
            m_HeapMesh = BoxMesh("Heap", new Vector3(2f, 0.5f, 2f), Vector3.zero);
            return m_BucketLooks;
        }

        // ---------------------------------------------------------------------
        // The miner bot.
        // ---------------------------------------------------------------------

        /// <summary>
        /// A small tracked robot, 0.9 m tall: the mover on the root, the model (which shivers)
        /// with its body mesh, its head and the bucket it carries in front.
        /// </summary>
        private MinerBot BuildBot()
        {
            GameObject bot = Prefab("MinerBot", typeof(CharacterController), typeof(NetworkObject), typeof(NetworkTransform), typeof(MinerBot));
            var mover = bot.GetComponent<CharacterController>();
            mover.height = 0.9f;
            mover.radius = 0.35f;
            mover.center = new Vector3(0f, 0.45f, 0f);
            bot.layer = BotLayer;

            Transform visual = Make("Visual", bot.transform, Vector3.zero).transform;
            var body = Make("Body", visual, Vector3.zero, typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>();
            Mesh mesh = BoxMesh("MinerBot", new Vector3(0.6f, 0.5f, 0.7f), new Vector3(0f, 0.3f, 0f));
            // Each track runs as a blend shape; the placeholder's shapes move nothing.
            mesh.AddBlendShapeFrame("TrackL", 100f, new Vector3[mesh.vertexCount], null, null);
            mesh.AddBlendShapeFrame("TrackR", 100f, new Vector3[mesh.vertexCount], null, null);
            body.sharedMesh = mesh;
            GameObject head = Box("Head", visual, new Vector3(0f, 0.7f, 0.1f), new Vector3(0.3f, 0.22f, 0.28f), false);

            BucketFill fill = BucketModel("Bucket", visual, new Vector3(0f, 0.45f, 0.5f), false);
            fill.gameObject.SetActive(false);
            Transform bucketPoint = Make("BucketPoint", visual, new Vector3(0f, 0.85f, 0.5f)).transform;

            return Wire(bot.GetComponent<MinerBot>(),
                "bucketPrefab", ItemPrefabs[(int)ItemType.Bucket],
                "bucketModel", fill.gameObject,
                "bucketFill", fill,
                "bucketPoint", bucketPoint,
                "visual", visual,
                "body", body,
                "head", head.transform,
                "driveAudio", Source(bot, true));
        }

        // ---------------------------------------------------------------------
        // The tractor.
        // ---------------------------------------------------------------------

        /// <summary>
        /// The tractor, 1.5 t, origin on the ground at its rear axle, facing +Z: the chassis and
        /// the hood, the drill on the front, the driver's seat on the chassis behind the hood, and
        /// the trailer's bed behind with six bucket places. It fits the tunnel its drill bores.
        /// </summary>
        private Tractor BuildTractor()
        {
            GameObject tractor = Prefab("Tractor", typeof(Rigidbody), typeof(BoxCollider), typeof(NetworkObject), typeof(NetworkTransform), typeof(Tractor));
            Transform root = tractor.transform;
            tractor.GetComponent<Rigidbody>().mass = 1500f;
            var chassis = tractor.GetComponent<BoxCollider>();
            chassis.center = new Vector3(0f, 0.95f, 1.0f);
            chassis.size = new Vector3(1.4f, 0.7f, 3.0f);
            Box("Chassis", root, chassis.center, chassis.size, false);
            Box("Hood", root, new Vector3(0f, 1.65f, 1.7f), new Vector3(1.0f, 0.7f, 1.6f));

            // A wheel rests with its suspension half out: 0.5 m radius, 0.15 m down.
            var wheels = new WheelCollider[4];
            var wheelModels = new Transform[4];
            string[] wheelNames = { "FL", "FR", "RL", "RR" };
            Vector3[] wheelPlaces = { new Vector3(-0.85f, 0f, 2.0f), new Vector3(0.85f, 0f, 2.0f), new Vector3(-0.9f, 0f, 0f), new Vector3(0.9f, 0f, 0f) };
            for (int i = 0; i < 4; i++)
            {
                wheels[i] = Make("Wheel" + wheelNames[i], root, wheelPlaces[i] + new Vector3(0f, 0.65f, 0f), typeof(WheelCollider)).GetComponent<WheelCollider>();
                wheelModels[i] = Box("WheelModel" + wheelNames[i], root, wheelPlaces[i] + new Vector3(0f, 0.5f, 0f), new Vector3(0.3f, 1f, 1f), false).transform;
            }
            var trailerWheels = new[]
            {
                Box("TrailerWheelL", root, new Vector3(-0.85f, 0.36f, -2.2f), new Vector3(0.25f, 0.72f, 0.72f), false).transform,
                Box("TrailerWheelR", root, new Vector3(0.85f, 0.36f, -2.2f), new Vector3(0.25f, 0.72f, 0.72f), false).transform,
            };

            TractorBucketSlot[] slots = BuildBed(root, out Transform bedCenter, out AudioSource bedAudio);

            Transform seat = Make("Seat", root, new Vector3(0f, 1.3f, 0.1f)).transform;
            Transform steeringWheel = Make("SteeringWheel", root, new Vector3(0f, 2.45f, 0.6f)).transform;
            // X to the driver's right, Z up the rim, tipped towards the driver.
            steeringWheel.localRotation = Quaternion.Euler(-120f, 0f, 0f);
            // Beside the seat, with room for a standing miner also in the tunnel the drill bores.
            var exits = new[]
            {
                Make("ExitL", root, new Vector3(-1.2f, 0f, 0.1f)).transform,
                Make("ExitR", root, new Vector3(1.2f, 0f, 0.1f)).transform,
            };
            var headlights = new[] { Headlight("HeadlightL", root, -0.45f), Headlight("HeadlightR", root, 0.45f) };

            // The drill's head turns about its Y, which points ahead.
            GameObject drillHead = Box("DrillHead", root, new Vector3(0f, 1.0f, 3.05f), new Vector3(0.9f, 1.1f, 0.9f));
            drillHead.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            GameObject drill = Make("Drill", root, new Vector3(0f, 1.0f, 3.6f), typeof(ParticleSystem));
            GameObject engine = Make("Engine", root, new Vector3(0f, 1.4f, 1.8f));
            GameObject cab = Make("Cab", root, new Vector3(0f, 2.0f, 0.3f));

            return Wire(tractor.GetComponent<Tractor>(),
                "wheels", wheels,
                "wheelModels", wheelModels,
                "trailerWheelModels", trailerWheels,
                "bucketSlots", slots,
                "exhaust", Make("Exhaust", root, new Vector3(0.4f, 2.3f, 1.6f), typeof(ParticleSystem)).GetComponent<ParticleSystem>(),
                "wheelDust", new[]
                {
                    Make("WheelDustL", root, new Vector3(-0.9f, 0.1f, -0.5f), typeof(ParticleSystem)).GetComponent<ParticleSystem>(),
                    Make("WheelDustR", root, new Vector3(0.9f, 0.1f, -0.5f), typeof(ParticleSystem)).GetComponent<ParticleSystem>(),
                },
                "drillHead", drillHead.transform,
                "drillAudio", Source(drill, true),
                "drillDust", drill.GetComponent<ParticleSystem>(),
                "seat", seat,
                "exits", exits,
                "steeringWheel", steeringWheel,
                "headlights", headlights,
                "bedCenter", bedCenter,
                "engineAudio", Source(engine, true),
                "driveAudio", Source(engine, true),
                "cabAudio", Source(cab),
                "bedAudio", bedAudio);
        }

        /// <summary>
        /// The trailer's bed: its floor is the bed's collider, and on it two rows of three bucket
        /// places, each a bucket model with its own collider, numbered as the tractor lists them.
        /// </summary>
        private TractorBucketSlot[] BuildBed(Transform root, out Transform bedCenter, out AudioSource bedAudio)
        {
            GameObject bed = Make("Bed", root, new Vector3(0f, 0.9f, -2.0f), typeof(BoxCollider), typeof(TractorBed));
            bed.GetComponent<BoxCollider>().size = new Vector3(1.6f, 0.2f, 2.0f);
            Box("BedModel", bed.transform, Vector3.zero, new Vector3(1.6f, 0.2f, 2.0f), false);
            bedCenter = Make("BedCenter", bed.transform, new Vector3(0f, 0.3f, 0f)).transform;
            bedAudio = Source(bed);

            var slots = new TractorBucketSlot[Tractor.BedSlots];
            for (int i = 0; i < slots.Length; i++)
            {
                var place = new Vector3(i % 2 == 0 ? -0.4f : 0.4f, 0.1f, 0.6f - 0.6f * (i / 2));
                BucketFill fill = BucketModel("Slot" + i, bed.transform, place, true);
                slots[i] = Wire(fill.gameObject.AddComponent<TractorBucketSlot>(), "index", i, "fill", fill);
            }
            return slots;
        }

        private Light Headlight(string name, Transform root, float x)
        {
            var light = Make(name, root, new Vector3(x, 1.3f, 2.55f), typeof(Light)).GetComponent<Light>();
            light.type = LightType.Spot;
            return light;
        }

        // ---------------------------------------------------------------------
        // Placeholders.
        // ---------------------------------------------------------------------

        /// <summary>A box-shaped mesh of its own size and centre, for art whose mesh the code reads.</summary>
        private static Mesh BoxMesh(string name, Vector3 size, Vector3 centre)
        {
            var vertices = new List<Vector3>();
            foreach (Vector3 v in CubeMesh.vertices)
                vertices.Add(Vector3.Scale(v, size) + centre);
            var mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(CubeMesh.triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>A blank material.</summary>
        private static Material Paint(string name)
            => new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };

        private static void SetLayerDeep(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            for (int i = 0; i < t.childCount; i++)
                SetLayerDeep(t.GetChild(i), layer);
        }
    }
}
