// The shop terminal: its screen aimed at and clicked, an order and its delivery, and the server's
// rules for a press.
using System.Linq;
using System.Reflection;
using WeldeRia.Bots;
using WeldeRia.Digging;
using Unity.Netcode;
using UnityEngine;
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

        /// <summary>The terminal's screen as the start's show prints it.</summary>
        private static string Shown(Game game)
        {
            string screen = game.Run("show");
            return screen.Substring(screen.IndexOf("[ShopTerminal]"));
        }

        [Fact]
        public void ClicksFillTheCartAndAPaidOrderFliesOutOfThePipe()
        {
            Game game = AtTerminal();
            Click(game, "Order");
            Assert.Contains("Корзина пуста: сначала", Shown(game));
            // Two shovels (20 $) and a bucket (15 $), then one shovel less.
            Click(game, "Add", 0);
            Click(game, "Add", 0);
            Click(game, "Add", 3);
            Assert.Contains("Лопата · Новичок  × 2  40 $", Shown(game));
            Assert.Contains("Итого:  55 $", Shown(game));
            Click(game, "Remove", 0);
            Assert.Contains("Итого:  35 $", Shown(game));
            Click(game, "Order");
            Assert.Contains("Не хватает 35 $", Shown(game));

            MegaFurnace.Instance.Load(new SaveData { money = 100 });
            int items = WorldItem.All.Count;
            Click(game, "Order");
            Assert.Contains("Заказ оплачен: 35 $", Shown(game));
            Assert.Equal(65, MegaFurnace.Instance.Money);
            Assert.Contains("Итого:  0 $", Shown(game));
            game.Run("wait 2");
            Assert.Equal(items + 2, WorldItem.All.Count);
            Assert.Contains(WorldItem.All, item => item.Item == ItemType.Shovel && item.transform.position.z > 10.5f);

            Click(game, "Add", 4);
            Click(game, "Clear");
            Assert.Contains("Итого:  0 $", Shown(game));
            // A closed tier shows its quests instead of its wares.
            Click(game, "Tab 2", 1);
            Assert.Contains("Уровень «Среднячок» закрыт", Shown(game));
            Assert.DoesNotContain("Лопата", Shown(game));
        }

        [Fact]
        public void ABotStandsOnAFreeSpotAndOrdersBeyondTheFreeSpotsAreRefused()
        {
            Game game = AtTerminal(1000, 1);
            Click(game, "Tab 2", 1);
            Click(game, "Add", 6);
            Assert.Contains("Итого:  300 $", Shown(game));
            Click(game, "Order");
            Assert.Contains("Заказ оплачен: 300 $", Shown(game));
            MinerBot bot = Assert.Single(MinerBot.All);
            Assert.Equal(new Vector3(80f, 0f, 5f), bot.transform.position);

            // The cart stops at the three spots; two are free, and the order (short of money too)
            // is refused for room first.
            for (int i = 0; i < 4; i++)
                Click(game, "Add", 6);
            Assert.Contains("Итого:  900 $", Shown(game));
            Click(game, "Order");
            Assert.Contains("Технике негде встать", Shown(game));
            Assert.Equal(700, MegaFurnace.Instance.Money);
            Assert.Single(MinerBot.All);
        }

        [Fact]
        public void APressIsTakenOnlyFromAMinerAtTheScreenWithinTheLineLimits()
        {
            Game game = AtTerminal();
            // The bot's line of the second tier while it is closed.
            Send(game, ShopAction.Add, 14);
            Assert.Contains("Этот уровень ещё закрыт", Shown(game));
            Assert.Contains("Итого:  0 $", Shown(game));
            // Nothing to take away, and a line the tier does not sell.
            Send(game, ShopAction.Remove, 3);
            Send(game, ShopAction.Add, 2);
            Assert.Contains("Итого:  0 $", Shown(game));

            for (int i = 0; i < 10; i++)
                Click(game, "Add", 0);
            Assert.Contains("Итого:  180 $", Shown(game));

            // From across the hall, 10 m from the screen, a press does nothing.
            CoopPlayer.Local.transform.position = new Vector3(76f, 0f, 20f);
            game.Run("wait 0.1");
            Send(game, ShopAction.Clear, 0);
            CoopPlayer.Local.transform.position = new Vector3(76f, 0f, 11.5f);
            game.Run("wait 0.1");
            Assert.Contains("Итого:  180 $", Shown(game));
        }
    }
}
