// Machines and looks: the miner bot, the tractor, and what shows the game running.
using System;
using System.Linq;
using WeldeRia.Bots;
using WeldeRia.Digging;
using WeldeRia.Player;
using WeldeRia.UI;
using WeldeRia.Vehicles;
using UnityEngine;
using Xunit;

namespace WeldeRia.Tests
{
    public class MachineTests
    {
        /// <summary>Runs frame by frame until the condition holds, at most that many seconds.</summary>
        private static void WaitUntil(Game game, Func<bool> done, int seconds)
        {
            for (int i = 0; i < seconds * 60 && !done(); i++)
                game.Run("wait 0.016");
            Assert.True(done());
        }

        [Fact]
        public void ABotTakesANewNameFetchesABucketGathersInADugPitLoadsTheBeltAndGoesHome()
        {
            var game = Game.Start();
            CoopPlayer player = game.StartShift();
            // The bot is delivered to its spot as the shop does it; with no loose pieces it stays.
            MinerBot bot = UnityEngine.Object.Instantiate(game.Scene.BotPrefab, new Vector3(80f, 0f, 5f), Quaternion.identity);
            bot.NetworkObject.Spawn(true);
            Assert.NotEmpty(bot.Nickname);

            // Looking down at it from in front: its tag shows, and E opens the rename window.
            game.Run("look -750 0", "hold W 4.75", "hold A 2.5", "look 0 -258", "wait 0.3");
            Assert.Contains("Переименовать робота", game.Screen);
            Assert.Contains(bot.Nickname, game.Screen);
            game.Run("press E", "wait 0.3");
            Assert.True(PauseMenu.IsOpen);
            Assert.Contains("Имя робота", game.Screen);
            game.Run("set botName Iron Man", "press Enter", "wait 0.3");
            Assert.False(PauseMenu.IsOpen);
            Assert.Equal("Iron Man", bot.Nickname);
            Assert.Contains("Iron Man", game.Screen);
            // An empty name changes nothing.
            game.Run("press E", "wait 0.3", "set botName", "ui renameSave", "wait 0.7");
            Assert.Equal("Iron Man", bot.Nickname);

            // A pit dug low into the rock face, a step further in now and then, with the pickaxe
            // and the shovel in turn; the bot fetches the bucket by the spawn point meanwhile.
            game.Run("look 0 258", "look 750 0", "hold W 3.4", "hold D 4.75", "look 0 -240", "wait 0.2");
            for (int i = 0; i < 5; i++)
                game.Run("press Digit2", "hold Mouse 2.5", "press Digit1", "hold Mouse 2.5", "hold W 0.15");
            game.Run("look 1500 0", "hold W 1.5");
            Assert.Equal(ItemType.Bucket, bot.Bucket.Item);

            // It gathers in the pit, comes back out and puts its bucket on the belt, which pays
            // as the bucket leaves it; the bot fetches it back, and with no pieces left goes home.
            WaitUntil(game, () => MegaFurnace.Instance.Money > 0, 90);
            WaitUntil(game, () => bot.Bucket.Item == ItemType.Bucket, 20);
            Assert.DoesNotContain(WorldItem.All, item => item.Item == ItemType.Bucket);
            WaitUntil(game, () => Vector3.Distance(bot.transform.position, bot.Home) < 1f, 90);
        }

        [Theory]
        [InlineData(0f, 0.4f, -3f, 0f, 0f, 1f, 3f)]       // level, at its middle
        [InlineData(0f, 3f, 0f, 0f, -1f, 0f, 3f)]         // straight down: its feet count
        [InlineData(0f, 1.1f, -3f, 0f, 0f, 1f, 3f)]       // just over its top
        [InlineData(0.5f, 0.4f, -3f, 0f, 0f, 1f, -1f)]    // beside it
        [InlineData(0f, 0.4f, 3f, 0f, 0f, 1f, -1f)]       // behind the eye
        public void ABotIsAimedAtWithinItsRadiusOfItsMiddleLineAndInReach(float x, float y, float z, float dx, float dy, float dz, float distance)
        {
            Game.FreshData();
            MinerBot bot = new GameObject("Bot").AddComponent<MinerBot>();
            bool aimed = bot.IsAimedAt(new Ray(new Vector3(x, y, z), new Vector3(dx, dy, dz)), 5f, out float along);
            Assert.Equal(distance >= 0f, aimed);
            if (aimed)
                Assert.Equal(distance, along, 2);
        }

        [Fact]
        public void ATractorIsEnteredDrivenBoresCarriesBucketsAndLeft()
        {
            var game = Game.Start();
            CoopPlayer player = game.StartShift();
            // Beside the spawn point, facing the rock face like the player; the shovel dropped for a bucket.
            Tractor tractor = UnityEngine.Object.Instantiate(game.Scene.TractorPrefab, new Vector3(71.7f, 0f, 23.5f), Quaternion.Euler(0f, 270f, 0f));
            tractor.NetworkObject.Spawn(true);
            game.Run("press G", "wait 0.3");
            Assert.True(player.Give(ItemStack.Of(ItemType.Bucket)));

            game.Run("look -750 0", "wait 0.1");
            Assert.Contains("Сесть за руль", game.Screen);
            game.Run("press E", "wait 0.1");
            Assert.Same(tractor, Tractor.DrivenBy(player.OwnerClientId));
            Assert.Equal(tractor.Seat.position, player.transform.position);
            game.Run("hold W 1.5");
            Assert.InRange(tractor.transform.position.x, 64f, 69f);
            Assert.Equal(23.5f, tractor.transform.position.z, 1);

            // Against the rock face the drill bores in, a piece falls out of each bore.
            int ops = DigCube.Instance.OperationCount, pieces = ResourcePiece.All.Count;
            game.Run("hold Mouse 0.5", "hold W 0.5", "hold Mouse 0.5");
            Assert.True(DigCube.Instance.OperationCount >= ops + 2);
            Assert.True(ResourcePiece.All.Count >= pieces + 2);
            Assert.True(tractor.transform.position.x < 67.5f);

            Light[] lights = tractor.GetComponentsInChildren<Light>();
            Assert.All(lights, light => Assert.False(light.enabled));
            game.Run("press F", "wait 0.1");
            Assert.True(tractor.HeadlightsOn);
            Assert.All(lights, light => Assert.True(light.enabled));

            // Deep in its own tunnel the driver still steps out beside the seat.
            for (int i = 0; i < 14; i++)
                game.Run("hold W 0.5", "hold Mouse 0.5");
            Assert.True(tractor.Seat.position.x < 63f);
            game.Run("press E", "wait 0.1");
            Assert.Null(Tractor.DrivenBy(player.OwnerClientId));
            Vector3 exit = tractor.transform.TransformPoint(new Vector3(-1.2f, 0f, 0.1f));
            Assert.True(Vector3.Distance(exit, player.transform.position) < 0.1f);

            // Behind the trailer, looking down at its bed: E puts the bucket in, E takes it out.
            player.transform.position = tractor.transform.TransformPoint(new Vector3(0f, 0.05f, -4.6f));
            game.Run("look 0 -133", "wait 0.1");
            Assert.Contains("Поставить ведро в кузов", game.Screen);
            TractorBucketSlot slot = tractor.GetComponentsInChildren<TractorBucketSlot>(true)[0];
            game.Run("press E", "wait 0.1");
            Assert.Equal(ItemType.Bucket, tractor.GetBedSlot(0).Item);
            Assert.True(slot.gameObject.activeSelf);
            Assert.True(player.GetSlot(0).IsEmpty);
            Assert.Contains("Взять ведро из кузова", game.Screen);
            // With no free hand the bucket stays in the bed.
            Assert.True(player.Give(ItemStack.Of(ItemType.Shovel)));
            game.Run("wait 0.1");
            Assert.Contains("Руки заняты", game.Screen);
            game.Run("press E", "wait 0.1");
            Assert.Equal(ItemType.Bucket, tractor.GetBedSlot(0).Item);
            Assert.True(player.TakeHeld(ItemType.Shovel, out _));
            game.Run("press E", "wait 0.1");
            Assert.True(tractor.GetBedSlot(0).IsEmpty);
            Assert.False(slot.gameObject.activeSelf);
            Assert.Equal(ItemType.Bucket, player.GetSlot(0).Item);

            // Sent back to the base from the seat at a shift's end, the miner walks again.
            player.transform.position = exit;
            game.LookAt(tractor.Seat.position);
            game.Run("press E", "wait 0.1");
            Assert.Same(tractor, Tractor.DrivenBy(player.OwnerClientId));
            player.ReturnToBaseRpc();
            game.Run("wait 0.1");
            Vector3 spawn = player.transform.position;
            game.Run("hold W 0.5");
            Assert.True(Vector3.Distance(spawn, player.transform.position) > 1f);
        }

        private static T Part<T>(Component root, string name) where T : Component
            => root.GetComponentsInChildren<T>(true).First(part => part.name == name);

        private static float Tilt(Transform t) => Mathf.Abs(t.localRotation.x) + Mathf.Abs(t.localRotation.y) + Mathf.Abs(t.localRotation.z);

        private static Vector4 Global(string name) => Shader.GetGlobalVector(Shader.PropertyToID(name));

        [Fact]
        public void TheCaveLightFollowsTheMinerTheLampBouncesOnlyWithoutItAndTheBodyOutfitAndHeadFollowThePlayer()
        {
            var game = Game.Start();
            CoopPlayer player = game.StartShift();
            Light bounce = Part<Light>(player, "Bounce");
            // The cascades light the rock around the miner, on 8 m cells; the flashlight's bounce stays off.
            Assert.True(RadianceCascadesGI.Active);
            Assert.Equal(new Vector4(64f, 32f, 64f, 3f), Global("_KuzGI_Dims"));
            Assert.Equal(new Vector4(40f, -16f, -8f, 1f), Global("_KuzGI_Origin"));
            Assert.NotNull(Shader.GetGlobalTexture(Shader.PropertyToID("_KuzGI_A")));
            Assert.False(bounce.enabled);
            // Without them the beam lights the face it lands on, 6 m ahead.
            game.Scene.CaveLight.enabled = false;
            game.Run("wait 0.3");
            Assert.Equal(Vector4.zero, Global("_KuzGI_Dims"));
            Assert.True(bounce.enabled);
            Assert.Equal(64.7f, bounce.transform.position.x, 2);
            game.Scene.CaveLight.enabled = true;
            game.Run("wait 0.3");
            Assert.False(bounce.enabled);

            // The pelvis follows the mover; the cascades move with the miner by whole cells.
            Transform hips = Part<Transform>(player, "Hips");
            Vector3 offset = hips.position - player.transform.position;
            game.Run("hold W 1");
            Assert.Equal(66f, player.transform.position.x, 1);
            Assert.True(Vector3.Distance(offset, hips.position - player.transform.position) < 0.05f);
            Assert.Equal(new Vector4(32f, -16f, -8f, 1f), Global("_KuzGI_Origin"));

            // Others see the tool in the body's hands; the owner sees it under the camera.
            Transform shovel = Part<Transform>(player, "ShovelVisual"), hand = Part<Transform>(player, "HandR");
            Vector3 rest = shovel.localPosition;
            player.GetComponentInChildren<ActiveRagdoll>().Drive(new ActiveRagdoll.Input { Held = ActiveRagdoll.Hold.Shovel, Grounded = true });
            Assert.NotEqual(rest, shovel.localPosition);
            Assert.True(Vector3.Distance(shovel.position, hand.position) < 0.3f);
            game.Run("wait 0.1");
            Assert.Equal(rest, shovel.localPosition);

            // The outfit of the profile paints the body.
            Renderer chest = Part<Renderer>(player, "ChestModel");
            var block = new MaterialPropertyBlock();
            int baseMap = Shader.PropertyToID("_BaseMap");
            chest.GetPropertyBlock(block);
            Assert.Same(game.Scene.Palette[0].texture, block.GetTexture(baseMap));
            PlayerProfile.OutfitIndex = 3;
            game.Run("wait 0.1");
            chest.GetPropertyBlock(block);
            Assert.Same(game.Scene.Palette[3].texture, block.GetTexture(baseMap));

            // A kick tips the head, and its spring brings it back.
            Transform view = player.View.transform;
            Assert.Equal(0f, Tilt(view));
            // The shake setting is kept for the whole run; another test may have lowered it.
            CameraJuice.Intensity = 1f;
            CameraJuice.Local.Kick(new Vector3(5f, 0f, 0f));
            game.Run("wait 0.1");
            Assert.InRange(view.localEulerAngles.x, 1f, 5f);
            game.Run("wait 1");
            Assert.Equal(0f, Tilt(view), 3);
        }

        [Fact]
        public void TheRunningBeltSlidesItsSlatsAndSpeedsTheCableABucketShowsItsFillAndItsPaymentShakesTheCamera()
        {
            var game = Game.Start();
            CoopPlayer player = game.StartShift();
            player.transform.position = new Vector3(86.5f, 0.05f, 38.4f);
            MegaFurnace furnace = game.Scene.Furnace;
            Renderer cable = Part<Renderer>(furnace, "Cable");
            Transform slat = Part<Transform>(furnace, "Slat 1");
            var block = new MaterialPropertyBlock();
            float Flow()
            {
                cable.GetPropertyBlock(block);
                return block.GetFloat(Shader.PropertyToID("_FlowOffset"));
            }
            float before = Flow();
            game.Run("wait 1");
            Assert.Equal(3f, Flow() - before, 1);
            Assert.Equal(-4f, slat.localPosition.x);

            // A bucket's heap shows by its count: none empty, higher and wider as it fills.
            WorldItem bucket = UnityEngine.Object.Instantiate(game.Scene.ItemPrefabs[(int)ItemType.Bucket], new Vector3(84f, 1.1f, 40f), Quaternion.identity);
            bucket.NetworkObject.Spawn(true);
            Transform heap = Part<Transform>(bucket, "Heap");
            Assert.False(heap.gameObject.activeSelf);
            ItemStack coal = ItemStack.Of(ItemType.Bucket);
            coal.RockId = (byte)RockType.Coal;
            coal.Count = 5;
            bucket.SetContent(coal);
            Assert.True(heap.gameObject.activeSelf);
            Assert.Equal("Coal", heap.GetComponent<Renderer>().sharedMaterial.name);
            Vector3 scale = heap.localScale, height = heap.localPosition;
            coal.Count = 20;
            bucket.SetContent(coal);
            Assert.True(heap.localScale.x > scale.x && heap.localPosition.y > height.y);

            // Running, the belt slides its slats and the current runs faster.
            furnace.RunConveyorForDelivery();
            game.Run("wait 0.5");
            before = Flow();
            game.Run("wait 1");
            Assert.True(Flow() - before > 5f);
            Assert.NotEqual(-4f, slat.localPosition.x);

            // Paid for near the mouth, the bucket comes out empty and the camera shakes.
            Transform view = player.View.transform;
            Assert.Equal(0f, Tilt(view));
            WaitUntil(game, () => furnace.Money > 0, 5);
            Assert.False(heap.gameObject.activeSelf);
            Assert.True(Tilt(view) > 0f);
        }
    }
}
