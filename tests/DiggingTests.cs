// Digging: the block's samples, a dig and its replay, the rock map and the packing of a dig.
using System.Collections.Generic;
using WeldeRia.Digging;
using UnityEngine;
using Xunit;

namespace WeldeRia.Tests
{
    public class DiggingTests
    {
        private static DensityField Block(int loose = 0) => new DensityField(16, 8, 2, 1f, 3f, loose);

        [Fact]
        public void TheBlockIsSolidInsideAirOutsideAndHollowAtTheCavity()
        {
            DensityField field = Block();
            // Samples are bytes, and the tests read 128 and above as solid: the face at x = 0
            // holds 0, pure air, while (5, 5, 5) lies inside the rock.
            Assert.Equal(0, field[0, 5, 5]);
            Assert.True(field[5, 5, 5] >= 128);
            // The cavity's centre is on the middle of the floor.
            Assert.True(field[17, 2, 17] < 128);
            // The box from (3, 3, 3) to (6, 6, 6) lies wholly in solid rock; stretching it to x =
            // 0 takes in the air face, so it is no longer uniform.
            Assert.True(field.IsUniform(new Vector3Int(3, 3, 3), new Vector3Int(6, 6, 6)));
            Assert.False(field.IsUniform(new Vector3Int(0, 3, 3), new Vector3Int(6, 6, 6)));
        }

        [Fact]
        public void ADigChangesOnlyItsRockAndTellsTheChangedRange()
        {
            DensityField field = Block();
            // A copy of the samples taken before the dig, compared one by one below.
            byte[] before = (byte[])field.Data.Clone();
            var center = new Vector3(2f, 2f, 2f);
            RockType rock = field.RockAt(center);
            int changed = field.ApplyDig(center, 1.2f, rock, out Vector3Int min, out Vector3Int max);
            Assert.True(changed > 0);
            int differing = 0;
            for (int z = 0; z < field.GridSize; z++)
            for (int y = 0; y < field.GridSizeY; y++)
            for (int x = 0; x < field.GridSize; x++)
            {
                // Data is laid out with x fastest, then y, then z: sample (1, 2, 3) sits at (3 *
                // GridSizeY + 2) * GridSize + 1.
                int i = (z * field.GridSizeY + y) * field.GridSize + x;
                if (before[i] == field.Data[i])
                    continue;
                differing++;
                // A dig filtered to one rock must leave every sample of other rocks as it was, and
                // must stay inside the min..max box it reports.
                Assert.Equal(rock, DensityField.RockAt(x, y, z));
                Assert.InRange(x, min.x, max.x);
                Assert.InRange(y, min.y, max.y);
                Assert.InRange(z, min.z, max.z);
            }
            // The returned count is exactly the number of samples that changed.
            Assert.Equal(changed, differing);
            // Digging the same sphere again finds nothing left to remove and returns 0.
            Assert.Equal(0, field.ApplyDig(center, 1.2f, rock, out _, out _));
        }

        [Fact]
        public void ReplayingTheDigsGivesTheSameBlock()
        {
            DensityField played = Block(48), replayed = Block(48);
            var ops = new List<(Vector3, float)>();
            for (int i = 0; i < 40; i++)
                ops.Add((new Vector3(1f + i % 7, 0.5f + i % 3, 1f + i / 5), 0.9f + 0.1f * (i % 4)));
            foreach ((Vector3 c, float r) in ops)
                played.ApplyDig(c, r, null, out _, out _);
            // The replayed block is first dug elsewhere and then refilled; matching the played
            // block afterwards requires Fill to return it to the state of a new block, so that the
            // same digs give the same bytes.
            replayed.ApplyDig(new Vector3(8f, 3f, 8f), 2f, null, out _, out _);
            replayed.Fill();
            foreach ((Vector3 c, float r) in ops)
                replayed.ApplyDig(c, r, null, out _, out _);
            Assert.Equal(played.Data, replayed.Data);
        }

        [Theory]
        [InlineData(48, true)]
        [InlineData(0, false)]
        public void AHangingFragmentFallsWithTheDigThatFreesIt(int loose, bool falls)
        {
            DensityField field = Block(loose);
            // A hall is carved sample by sample, leaving a short stalactite on its roof.
            for (int x = 4; x <= 9; x++)
            for (int y = 2; y <= 9; y++)
            for (int z = 4; z <= 9; z++)
            {
                // Every sample of the hall is dug except the column at x = 6, z = 6 from y = 6
                // upward, which is left as the stalactite.
                if (x != 6 || z != 6 || y < 6)
                    field.ApplyDig(field.PointPosition(x, y, z), 0.3f, null, out _, out _);
            }
            Assert.True(field[6, 7, 6] >= 128);
            // Cutting its root leaves three samples in the air.
            int changed = field.ApplyDig(field.PointPosition(6, 9, 6), 0.3f, null, out Vector3Int min, out Vector3Int max);
            Assert.Equal(falls, field[6, 7, 6] < 128);
            // A fall must also show in the result: the changed range reaches down to y = 6 and
            // more than three samples change; with loose 0 the fragment stays, and this
            // conjunction must be false.
            Assert.Equal(falls, min.y <= 6 && changed > 3);
            // The counts are preset to 9; total can equal their sum only if CountDig overwrites
            // the four slots rather than adding to them, since adding would put 36 more into the
            // sum.
            var counts = new int[4] { 9, 9, 9, 9 };
            int total = field.CountDig(field.PointPosition(6, 12, 6), 1f, counts);
            Assert.Equal(total, counts[0] + counts[1] + counts[2] + counts[3]);
        }

        [Fact]
        public void TheRockMapPutsCoalByTheWallAndShaleDeepInWithVeinsOfEarthThroughout()
        {
            var byTheWall = new int[RockTypeExtensions.Count];
            var deepIn = new int[RockTypeExtensions.Count];
            for (int i = 0; i < 2000; i++)
            {
                // Points are spread over 30 columns in from the base wall and in from x = 0: for i
                // = 31 the wall sample is at (BaseWallX - 1, 31, 87).
                byTheWall[(int)RockMap.At(RockMap.BaseWallX - i % 30, i % 66, (i * 7) % 130)]++;
                deepIn[(int)RockMap.At(i % 30, i % 66, (i * 7) % 130)]++;
            }
            // Beside the wall there is no peat and no shale at all.
            Assert.Equal(0, byTheWall[(int)RockType.Peat] + byTheWall[(int)RockType.Shale]);
            // Earth only in veins: most of each band is its fuel.
            Assert.InRange(byTheWall[(int)RockType.Earth], 1, 2000 / 3);
            Assert.InRange(deepIn[(int)RockType.Earth], 1, 2000 / 3);
            // More than half of the deep samples, over 1000 of 2000, are shale.
            Assert.True(deepIn[(int)RockType.Shale] > 2000 / 2);
        }

        [Fact]
        public void ADigIsPackedInEightBytesOfSixtyFourthsAndSixteenths()
        {
            DigOp op = DigOp.Create(new Vector3(1.3f, -2f, 600f), 1.1f, RockType.Peat);
            // Positions are stored in 64ths: 1.3 * 64 = 83.2 gives 83, and -2 * 64 gives -128.
            Assert.Equal(83, op.X);
            Assert.Equal(-128, op.Y);
            // 600 * 64 = 38400 does not fit in a short, so Z saturates at 32767.
            Assert.Equal(short.MaxValue, op.Z);
            // The radius is stored in 16ths: 1.1 * 16 = 17.6 rounds to 18.
            Assert.Equal(18, op.R);
            Assert.Equal(RockType.Peat, op.RockFilter);
            DigOp any = DigOp.CreateAny(Vector3.zero, 0f);
            Assert.Null(any.RockFilter);
            // A radius of 0 still packs as 1, one sixteenth, and CreateAny leaves the rock filter
            // null.
            Assert.Equal(1, any.R);
        }
    }
}
