// Items: what each tool digs, how long it lasts and what a bucket holds.
using WeldeRia.Digging;
using Xunit;

namespace WeldeRia.Tests
{
    public class ItemTests
    {
        [Fact]
        public void MaxCountFollowsTheTierAndClampsIt()
        {
            Assert.Equal(150, ItemType.Shovel.MaxCount(0));
            Assert.Equal(600, ItemType.Drill.MaxCount(2));
            // Tiers out of range are clamped: tier 7 gives the bucket 40, tier -1 gives the
            // pickaxe the same 150 as tier 0, and a scanner holds no count at any tier.
            Assert.Equal(30, ItemType.Bucket.MaxCount(1));
            Assert.Equal(40, ItemType.Bucket.MaxCount(7));
            Assert.Equal(150, ItemType.Pickaxe.MaxCount(-1));
            Assert.Equal(0, ItemType.Scanner.MaxCount(2));
        }

        [Fact]
        public void EachToolDigsItsOwnRock()
        {
            Assert.True(ItemType.Shovel.CanMine(2, RockType.Earth));
            Assert.False(ItemType.Shovel.CanMine(2, RockType.Coal));
            Assert.True(ItemType.Pickaxe.CanMine(0, RockType.Coal));
            // Peat needs a pickaxe of tier 1, shale is past even a tier-2 pickaxe while a tier-0
            // drill digs it, and a bucket digs no rock.
            Assert.False(ItemType.Pickaxe.CanMine(0, RockType.Peat));
            Assert.True(ItemType.Pickaxe.CanMine(1, RockType.Peat));
            Assert.False(ItemType.Pickaxe.CanMine(2, RockType.Shale));
            Assert.True(ItemType.Drill.CanMine(0, RockType.Shale));
            Assert.False(ItemType.Bucket.CanMine(2, RockType.Earth));
        }
    }
}
