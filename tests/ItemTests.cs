// Items: what each tool digs, how long it lasts, what a bucket holds, and the tips' counting.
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
            Assert.False(ItemType.Pickaxe.CanMine(0, RockType.Peat));
            Assert.True(ItemType.Pickaxe.CanMine(1, RockType.Peat));
            Assert.False(ItemType.Pickaxe.CanMine(2, RockType.Shale));
            Assert.True(ItemType.Drill.CanMine(0, RockType.Shale));
            Assert.False(ItemType.Bucket.CanMine(2, RockType.Earth));
        }

        [Fact]
        public void AFreshStackIsFullForToolsAndEmptyForTheRest()
        {
            Assert.Equal(300, ItemStack.Of(ItemType.Pickaxe, 1).Count);
            Assert.Equal(0, ItemStack.Of(ItemType.Bucket, 2).Count);
            Assert.True(default(ItemStack).IsEmpty);
            Assert.False(ItemStack.Of(ItemType.Pouch).IsEmpty);
        }

        [Fact]
        public void ATipIsLearnedAfterItShowedThreeTimes()
        {
            Game.FreshData();
            TutorialProgress.Used(HintKind.Dig);
            TutorialProgress.Used(HintKind.Dig);
            Assert.False(TutorialProgress.IsLearned(HintKind.Dig));
            TutorialProgress.Used(HintKind.Dig);
            Assert.True(TutorialProgress.IsLearned(HintKind.Dig));
            Assert.False(TutorialProgress.IsLearned(HintKind.Collect));
            TutorialProgress.Used(HintKind.None);
            Assert.False(TutorialProgress.IsLearned(HintKind.None));
        }
    }
}
