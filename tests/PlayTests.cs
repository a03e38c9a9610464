// Play: moving and picking a slot, digging, gathering pieces, taking and dropping, the belt, the
// furnace and its lever; the hands' rules and the server's check of a dig.
using System.Linq;
using WeldeRia.Digging;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace WeldeRia.Tests
{
    /// <summary>
    /// Each test builds a fresh start scene through Game.Start, drives it with the same command
    /// lines a player would type, then checks both the game state and the text on the screen; Host
    /// or StartShift puts the local miner in slot 1 with a shovel in the first slot and a pickaxe
    /// in the second.
    /// </summary>
    public class PlayTests
    {
        /// <summary>
        /// Builds a bucket stack directly with any rock and count; 587 compares a held stack
        /// against it by value, so every field has to match.
        /// </summary>
        private static ItemStack Bucket(RockType rock, int count)
            => new ItemStack { ItemId = (byte)ItemType.Bucket, RockId = (byte)rock, Count = (ushort)count };

        /// <summary>
        /// Finds the UI document named Inventory and gives the class list of the slot element at
        /// that zero-based index, in query order; First and the indexer throw if the document or
        /// slot is missing.
        /// </summary>
        private static string[] SlotClasses(Game game, int slot)
        {
            var inventory = game.Scene.Documents.First(d => d.name == "Inventory");
            return inventory.rootVisualElement.Query(className: "slot").ToList()[slot].GetClasses().ToArray();
        }

        [Fact]
        public void WalkingLookingAndPickingASlotMoveTheMinerTheStripAndTheHint()
        {
            Game game = Game.Start();
            CoopPlayer player = game.StartShift();
            Assert.DoesNotContain("Копать", game.Screen);
            // With nothing in the way, 1.2 s of W carries the miner from the spawn point to just
            // short of the rock face.
            game.Run("hold W 1.2");
            Assert.InRange(player.transform.position.x, 64.5f, 66f);
            Assert.Contains("Уголь: нужна кирка", game.Screen);
            Assert.Contains("slot--selected", SlotClasses(game, 0));
            // G 0.8 m from the face: the shovel goes down in front of the rock, not inside it.
            game.Run("hold W 0.1", "press G", "wait 1");
            // Single also asserts that exactly one shovel lies on the ground.
            Vector3 dropped = WorldItem.All.Single(item => item.Item == ItemType.Shovel).transform.position;
            // A point 0.1 m above where the shovel landed must be outside the rock, so it was not
            // dropped into the face.
            Assert.False(DigCube.Instance.SolidAt(dropped + Vector3.up * 0.1f));
            Assert.True(dropped.x > 64f);

            // Digit2 selects index 1, because slots count from zero.
            game.Run("press Digit2", "wait 0.1");
            Assert.Equal(1, player.SelectedSlot);
            Assert.Contains("slot--selected", SlotClasses(game, 1));
            Assert.DoesNotContain("slot--selected", SlotClasses(game, 0));
            Assert.Contains("Копать: Уголь", game.Screen);
            // The third slot is locked without a pouch.
            game.Run("press Digit3");
            Assert.Equal(1, player.SelectedSlot);
            Assert.Contains("slot--locked", SlotClasses(game, 2));

            // Half a turn: the face is behind, nothing to hint at.
            game.Run("look 1500 0", "hold W 0.5");
            Assert.DoesNotContain("Уголь", game.Screen);
            Assert.True(player.transform.position.x > 66f);
        }

        [Fact]
        public void DiggingTakesTheRockTheToolCanAndWearsTheTool()
        {
            Game game = Game.Start();
            CoopPlayer player = game.StartShift();
            DigCube cube = DigCube.Instance;
            game.Run("hold W 1.2");
            // Coal lies in front: the shovel rings off it.
            Assert.Contains("Уголь: нужна кирка", game.Screen);
            // The tuple checks both at once: no dig was recorded, and the shovel's count, which
            // doubles as its wear, is still the full 150.
            game.Run("hold Mouse 0.45");
            Assert.Equal((0, 150), (cube.OperationCount, player.GetSlot(0).Count));
            // Off the floor, which is no rock, it rings as well.
            ParticleSystem sparks = Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None).Single(p => p.name == "ImpactSparks");
            // At 0.12 degrees a pixel, -600 pixels turns the view 72 degrees down, onto the floor;
            // the later look 0 600 undoes it.
            game.Run("look 0 -600", "wait 1");
            int alive = sparks.particleCount;
            game.Run("hold Mouse 0.45", "look 0 600");
            Assert.True(sparks.particleCount > alive);
            Assert.Equal((0, 150), (cube.OperationCount, player.GetSlot(0).Count));

            // A swing cut short by emptying the hand lands no blow when the tool comes back.
            game.Run("press Digit2", "click", "wait 0.1");
            // Taking the pickaxe mid-swing empties the hand; giving it back afterwards must not
            // finish the interrupted blow.
            player.TakeHeld(ItemType.Pickaxe, out ItemStack pickaxe);
            game.Run("wait 1");
            player.Give(pickaxe);
            game.Run("wait 0.5");
            Assert.Equal(0, cube.OperationCount);
            int triangles = cube.TriangleCount;
            // Two full swings make two digs and cost the pickaxe one count each, taking it from
            // 150 to 148.
            game.Run("hold Mouse 0.45", "hold Mouse 0.45", "wait 0.5");
            Assert.Equal(2, cube.OperationCount);
            Assert.NotEqual(triangles, cube.TriangleCount);
            Assert.Equal(148, player.GetSlot(1).Count);
            Assert.Contains("148 / 150", game.Screen);
            Assert.NotEmpty(ResourcePiece.All);
            Assert.All(ResourcePiece.All, piece => Assert.Equal(RockType.Coal, piece.Rock));

            // Earth lies behind the coal: the shovel digs it.
            game.Run("press Digit1", "hold Mouse 0.45", "wait 0.2");
            Assert.Equal(3, cube.OperationCount);
            Assert.Equal(149, player.GetSlot(0).Count);
            Assert.Contains("149 / 150", game.Screen);
            Assert.Contains(ResourcePiece.All, piece => piece.Rock == RockType.Earth);

            // The drill bites every 0.25 s while the button is held, above the pieces in the hole.
            player.TakeHeld(ItemType.Shovel, out _);
            player.Give(ItemStack.Of(ItemType.Drill));
            // The look turns 24 degrees up. Holding for 0.6 s gives at least two bites, at 0.25 s
            // and 0.5 s, so the drill loses at least 2 and the dig count reaches at least 3 + 2.
            game.Run("look 0 200", "hold Mouse 0.6");
            Assert.True(player.GetSlot(0).Count <= ItemType.Drill.MaxCount() - 2);
            Assert.True(cube.OperationCount >= 5);
        }

        [Fact]
        public void ABucketGathersThePiecesItIsAimedAtUntilItIsFull()
        {
            Game game = Game.Start();
            CoopPlayer player = game.StartShift();
            // Two pickaxe blows on coal leave at least three pieces behind, so the bucket can fill
            // before the pieces run out.
            game.Run("hold W 1.2", "press Digit2", "hold Mouse 0.45", "hold Mouse 0.45", "wait 1");
            int pieces = ResourcePiece.All.Count;
            Assert.True(pieces >= 3);
            player.TakeHeld(ItemType.Pickaxe, out _);
            // 18 of a capacity of 20, which leaves room for exactly two more pieces.
            player.Give(Bucket(RockType.Coal, 18));
            game.Run("look 0 -400", "wait 0.1");
            Assert.Contains("Собрать куски", game.Screen);

            // An empty bucket in the other hand gathers nothing while the pieces fly into the first.
            game.Run("press Digit1");
            player.TakeHeld(ItemType.Shovel, out _);
            player.Give(Bucket(RockType.Coal, 0));
            game.Run("press Digit2", "click", "press Digit1", "click", "wait 2", "press Digit2", "wait 0.1");
            // Only two pieces go in, 18 + 2 = 20. A full bucket stops gathering even with pieces
            // left, and the empty bucket got none.
            Assert.Equal((20, 0), (player.GetSlot(1).Count, player.GetSlot(0).Count));
            Assert.Equal(pieces - 2, ResourcePiece.All.Count);
            Assert.Contains("20 / 20", game.Screen);
            Assert.Contains("Ведро полное", game.Screen);
            // Clicking again with the full bucket takes no more pieces.
            game.Run("click", "wait 2");
            Assert.Equal(pieces - 2, ResourcePiece.All.Count);
            // A bucket of earth takes no coal, and the hint does not offer it.
            player.TakeHeld(ItemType.Bucket, out _);
            player.Give(Bucket(RockType.Earth, 5));
            game.Run("wait 0.1");
            Assert.DoesNotContain("Собрать куски", game.Screen);
        }
    
        [Fact]
        public void ATakenBucketOfCoalDroppedOnTheRunningBeltIsPaidForByTheFurnace()
        {
            Game game = Game.Start();
            CoopPlayer player = game.StartShift();
            // At the start, the bucket is the only item lying in the world.
            WorldItem bucket = WorldItem.All.Single();
            bucket.SetContent(Bucket(RockType.Coal, 10));
            player.transform.position = new Vector3(71f, 0f, 30.4f);
            game.LookAt(bucket.transform.position);
            // Both open slots are taken, so E does nothing and the bucket stays spawned.
            game.Run("press E", "wait 0.1");
            Assert.Contains("Руки заняты", game.Screen);
            Assert.True(bucket.IsSpawned);

            // The shovel goes down behind the miner, then the hand takes the bucket.
            game.Run("look 1500 0", "press G", "wait 0.5");
            Assert.True(player.GetSlot(0).IsEmpty);
            Assert.Contains(WorldItem.All, item => item.Item == ItemType.Shovel);
            game.LookAt(bucket.transform.position);
            game.Run("wait 0.1");
            Assert.Contains("Взять: ведро (Уголь)", game.Screen);
            game.Run("press E", "wait 0.1");
            Assert.Equal(Bucket(RockType.Coal, 10), player.GetSlot(0));
            Assert.False(bucket.IsSpawned);
            Assert.Contains("10 / 20", game.Screen);

            player.transform.position = new Vector3(82f, 0f, 38f);
            // The aim point sits on the belt in front of the miner, which is what offers the drop
            // onto the belt.
            game.LookAt(new Vector3(82f, 0.8f, 40f));
            game.Run("wait 0.1");
            Assert.Contains("Поставить ведро на ленту", game.Screen);
            game.Run("press G", "wait 1");
            Assert.True(player.GetSlot(0).IsEmpty);
            WorldItem onBelt = WorldItem.All.Single(item => item.Item == ItemType.Bucket);
            Assert.InRange(onBelt.transform.position.x, 81.5f, 82.5f);
            Assert.Equal(0, MegaFurnace.Instance.Money);

            // The miner is still standing by the lever, so the server accepts this pull.
            MegaFurnace.Instance.ToggleConveyorRpc();
            game.Run("wait 6");
            // 10 of 20 pieces of coal at 17.5 $ a full bucket.
            Assert.Equal(8, MegaFurnace.Instance.Money);
            Assert.Equal(0, onBelt.Content.Count);
            Assert.Contains("+8 $", game.Screen);
            Assert.Contains("8 / 40 $", game.Screen);
            // 21 shale at 100 $ a full bucket: 105 $.
            onBelt.SetContent(Bucket(RockType.Shale, 21));
            // Placed further along the running belt, it is paid within a second.
            onBelt.transform.position = new Vector3(88.5f, 1f, 40f);
            game.Run("wait 1");
            Assert.Equal(113, MegaFurnace.Instance.Money);
        }

        [Fact]
        public void ELeverStartsAndStopsTheBeltForAMinerAtIt()
        {
            Game game = Game.Start();
            CoopPlayer player = game.StartShift();
            player.transform.position = new Vector3(82f, 0f, 38f);
            // The aim point is the lever, about a metre to the side of and above the miner at the
            // belt.
            game.LookAt(new Vector3(83f, 1f, 38.5f));
            game.Run("wait 0.1");
            Assert.Contains("Включить конвейер", game.Screen);
            game.Run("press E", "wait 0.1");
            Assert.True(MegaFurnace.Instance.ConveyorOn);
            Assert.Contains("Выключить конвейер", game.Screen);
            game.Run("press E", "wait 0.1");
            Assert.False(MegaFurnace.Instance.ConveyorOn);

            // The server does not take a pull from a miner far from the lever.
            player.transform.position = new Vector3(70f, 0f, 26f);
            game.Run("wait 0.1");
            MegaFurnace.Instance.ToggleConveyorRpc();
            Assert.False(MegaFurnace.Instance.ConveyorOn);
        }

        [Fact]
        public void TheHandsGiveToTheHandFirstAndTakeOnlyWhatItHolds()
        {
            Game game = Game.Start();
            CoopPlayer player = game.StartShift();
            // The shovel and pickaxe fill both unlocked slots, so Give fails at once.
            Assert.False(player.HasFreeSlot);
            Assert.False(player.Give(ItemStack.Of(ItemType.Bucket)));
            // The pickaxe sits in slot 1 while slot 0 is selected, so it isn't in the hand, and
            // the out stack comes back empty.
            Assert.False(player.TakeHeld(ItemType.Pickaxe, out ItemStack taken));
            Assert.True(taken.IsEmpty);
            Assert.True(player.TakeHeld(ItemType.Shovel, out taken));
            Assert.Equal(ItemStack.Of(ItemType.Shovel), taken);
            // SlotOf gives -1 when nothing in the slots matches.
            Assert.Equal(-1, player.SlotOf(ItemType.Shovel));
            Assert.Equal(1, player.SlotOf(ItemType.Pickaxe));

            game.Run("press Digit2");
            // With the second slot selected, the pickaxe is now the held item and can be taken.
            Assert.True(player.TakeHeld(ItemType.Pickaxe, out _));
            // Both slots are free: the hand (the second) comes first.
            Assert.True(player.Give(ItemStack.Of(ItemType.Scanner)));
            Assert.Equal(1, player.SlotOf(ItemType.Scanner));
            // An empty stack is refused, even with slot 0 free.
            Assert.False(player.Give(default));
            // The hand is full now, so this goes to the other free slot, index 0.
            Assert.True(player.Give(ItemStack.Of(ItemType.Drill)));
            Assert.Equal(0, player.SlotOf(ItemType.Drill));
            // The locked slots take nothing.
            Assert.False(player.HasFreeSlot);
            Assert.False(player.Give(ItemStack.Of(ItemType.Pouch)));
            Assert.Equal(-1, player.SlotOf(ItemType.Pouch));
        }

        [Fact]
        public void TheServerRecordsADigInReachThatChangesTheRock()
        {
            Game game = Game.Start();
            // The player only hosts and never marks ready, so the dig request is checked without a
            // running shift.
            CoopPlayer player = game.Host();
            DigCube cube = DigCube.Instance;
            // The hit lies on the face at x 64, facing back along +x toward the miner.
            var hit = new RaycastHit { point = new Vector3(64f, 1.6f, 26f), normal = Vector3.right };
            int solid = cube.SolidSampleCount;

            // Out of reach (7 m from the miner to the dig): nothing.
            player.transform.position = new Vector3(72f, 0f, 26f);
            game.Run("wait 0.1");
            cube.RequestDig(hit, RockType.Coal, 0, false);
            Assert.Equal(0, cube.OperationCount);

            // Two metres in front of the face, within reach.
            player.transform.position = new Vector3(66f, 0f, 26f);
            game.Run("wait 0.1");
            cube.RequestDig(hit, RockType.Coal, 0, false);
            Assert.Equal(1, cube.OperationCount);
            // A recorded dig removes solid samples and keeps the rock filter it was asked for.
            Assert.True(cube.SolidSampleCount < solid);
            Assert.Equal(RockType.Coal, cube.Ops[0].RockFilter);
            // The same dig again takes nothing more.
            cube.RequestDig(hit, RockType.Coal, 0, false);
            // The repeat removes nothing, so no operation is recorded, which keeps the log to digs
            // that change the rock.
            Assert.Equal(1, cube.OperationCount);
            // The pieces only appear after a few frames, not at the moment of the request.
            game.Run("wait 0.2");
            Assert.NotEmpty(ResourcePiece.All);
        }
    }
}
