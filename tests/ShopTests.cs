// The shop terminal: its screen aimed at and clicked, an order and its delivery, and the server's
// rules for a press.
using System.Linq;
using System.Reflection;
using WeldeRia.Bots;
using WeldeRia.Digging;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace WeldeRia.Tests
{
    public class ShopTests
    {
        /// <summary>A hosted shift with the miner standing before the screen, 1.5 m from it.</summary>
        private static Game AtTerminal(int money = 0, int openTier = 0)
        {
            Game game = Game.Start();
            CoopPlayer player = game.StartShift();
            MegaFurnace.Instance.Load(new SaveData { money = money });
            QuestBoard.Instance.Load(new SaveData { openTier = openTier });
            player.transform.position = new Vector3(76f, 0f, 11.5f);
            game.Run("wait 0.1");
            return game;
        }

        /// <summary>Aims at the middle of a button of the screen with the mouse, then clicks.</summary>
        private static void Click(Game game, string name, int item = 0)
        {
            var button = (RectTransform)game.Scene.Shop.GetComponentsInChildren<ShopButton>(true)
                .First(b => b.name == name && b.Item == item).transform;
            game.LookAt(button.TransformPoint(button.rect.center));
            game.Run("click");
        }

        /// <summary>A press as a client's screen sends it to the server.</summary>
        private static void Send(Game game, ShopAction action, int item)
            => typeof(ShopTerminal).GetMethod("PressRpc", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(game.Scene.Shop, new object[] { action, (byte)item, default(RpcParams) });

        /// <summary>The text of a label on the screen, by its path under the screen.</summary>
        private static string Shown(Game game, string path)
        {
            Transform t = game.Scene.Shop.transform.Find("Screen");
            foreach (string name in path.Split('/'))
                t = t.Find(name);
            return t.GetComponent<Text>().text;
        }

        [Fact]
        public void ClicksFillTheCartAndAPaidOrderFliesOutOfThePipe()
        {
            Game game = AtTerminal();
            Click(game, "Order");
            Assert.StartsWith("Корзина пуста", Shown(game, "Status"));
            // Two shovels (20 $) and a bucket (15 $), then one shovel less.
            Click(game, "Add", 0);
            Click(game, "Add", 0);
            Click(game, "Add", 3);
            Assert.Equal("55 $", Shown(game, "Cart/Total"));
            Click(game, "Remove", 0);
            Assert.Equal("35 $", Shown(game, "Cart/Total"));
            Click(game, "Order");
            Assert.StartsWith("Не хватает 35 $", Shown(game, "Status"));

            MegaFurnace.Instance.Load(new SaveData { money = 100 });
            int items = WorldItem.All.Count;
            Click(game, "Order");
            Assert.StartsWith("Заказ оплачен: 35 $", Shown(game, "Status"));
            Assert.Equal(65, MegaFurnace.Instance.Money);
            Assert.Equal("0 $", Shown(game, "Cart/Total"));
            game.Run("wait 2");
            Assert.Equal(items + 2, WorldItem.All.Count);
            Assert.Contains(WorldItem.All, item => item.Item == ItemType.Shovel && item.transform.position.z > 10.5f);

            Click(game, "Add", 4);
            Click(game, "Clear");
            Assert.Equal("0 $", Shown(game, "Cart/Total"));
            // A closed tier shows its quests instead of its wares.
            Click(game, "Tab 2", 1);
            Assert.Equal("Уровень «Среднячок» закрыт", Shown(game, "Locked/Title"));
            Assert.True(game.Scene.Shop.transform.Find("Screen").Find("Locked").gameObject.activeSelf);
        }

        [Fact]
        public void ABotStandsOnAFreeSpotAndOrdersBeyondTheFreeSpotsAreRefused()
        {
            Game game = AtTerminal(1000, 1);
            Click(game, "Tab 2", 1);
            Click(game, "Add", 6);
            Assert.Equal("300 $", Shown(game, "Cart/Total"));
            Click(game, "Order");
            Assert.StartsWith("Заказ оплачен: 300 $", Shown(game, "Status"));
            MinerBot bot = Assert.Single(MinerBot.All);
            Assert.Equal(new Vector3(80f, 0f, 5f), bot.transform.position);

            // The cart stops at the three spots; two are free, and the order (short of money too)
            // is refused for room first.
            for (int i = 0; i < 4; i++)
                Click(game, "Add", 6);
            Assert.Equal("900 $", Shown(game, "Cart/Total"));
            Click(game, "Order");
            Assert.StartsWith("Технике негде встать", Shown(game, "Status"));
            Assert.Equal(700, MegaFurnace.Instance.Money);
            Assert.Single(MinerBot.All);
        }

        [Fact]
        public void APressIsTakenOnlyFromAMinerAtTheScreenWithinTheLineLimits()
        {
            Game game = AtTerminal();
            // The bot's line of the second tier while it is closed.
            Send(game, ShopAction.Add, 14);
            Assert.StartsWith("Этот уровень ещё закрыт", Shown(game, "Status"));
            Assert.Equal("0 $", Shown(game, "Cart/Total"));
            // Nothing to take away, and a line the tier does not sell.
            Send(game, ShopAction.Remove, 3);
            Send(game, ShopAction.Add, 2);
            Assert.Equal("0 $", Shown(game, "Cart/Total"));

            for (int i = 0; i < 10; i++)
                Click(game, "Add", 0);
            Assert.Equal("180 $", Shown(game, "Cart/Total"));

            // From across the hall, 10 m from the screen, a press does nothing.
            CoopPlayer.Local.transform.position = new Vector3(76f, 0f, 20f);
            game.Run("wait 0.1");
            Send(game, ShopAction.Clear, 0);
            Assert.Equal("180 $", Shown(game, "Cart/Total"));
        }
    }
}
