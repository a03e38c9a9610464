// A shift: the ready screen, the quests and the guide, the end of a shift, a lost shift, the last
// shift and the escape, the scanner, the pouch and the tips.
using System.IO;
using System.Linq;
using WeldeRia.Digging;
using WeldeRia.Example;
using WeldeRia.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace WeldeRia.Tests
{
    /// <summary>
    /// Several tests write a save with StartFrom and shorten the shift's timers with Scene.Wire
    /// before hosting. They then step the game with timed waits and read the screen through Text
    /// and AimHint.
    /// </summary>
    public class ShiftTests
    {
        /// <summary>
        /// The spot where a player sent back or restored at the base is expected to stand, checked
        /// to within 0.1 m.
        /// </summary>
        private static readonly Vector3 s_Spawn = new Vector3(70f, 0f, 26f);

        [Fact]
        public void TheShiftStartsWithItsTimerWhenTheCrewIsReady()
        {
            Game game = Game.Start();
            game.Host();
            // A fresh host is before shift 1 of 7, with a crew of one not yet ready and the
            // five-minute timer still full.
            Assert.Contains("Перед сменой 1 из 7", Text(game));
            Assert.Contains("Шахтёр (вы)\n  не готов\n  Готовы 0 из 1.", Text(game));
            Assert.Contains("До конца смены\n  5:00", Text(game));
            // Enter is not read while the pause menu is open.
            game.Run("press Escape", "press Enter", "wait 0.5", "press Escape");
            Assert.Equal(ShiftManager.Phase.Ready, ShiftManager.Instance.Current);
            // After the ready button and 2 s the phase is Work and the timer has gone from 5:00 to
            // 4:58, so it counts only from the start of the shift; the cursor is locked for play.
            game.Run("ui readyButton", "wait 2");
            Assert.Equal(ShiftManager.Phase.Work, ShiftManager.Instance.Current);
            Assert.DoesNotContain("[Ready]", Text(game));
            Assert.Contains("До конца смены\n  4:58", Text(game));
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        }

        [Fact]
        public void DeliveriesClosedShiftsAndPurchasesAdvanceQuestsThatOpenTheNextTier()
        {
            // The save leaves each of the three quests one step short: 50 of 60 coal, one of two
            // quotas and one of two purchases.
            Game game = StartFrom(new SaveData { money = 100, quests = new[] { 50, 1, 1 } });
            // A 6 s shift with a 5 $ quota and a 1 s report lets the shift close within the test's
            // waits.
            Scene.Wire(game.Scene.Shifts, "shiftSeconds", 6f, "reportSeconds", 1f, "quotas", new[] { 5 });
            CoopPlayer player = game.Host("slot1Continue");
            Assert.Contains("Задания: уровень «Среднячок»\n  Сдать в Мегапечь 60 кусков угля\n  50 / 60\n"
                + "  Выполнить квоту двух смен\n  1 / 2\n  Купить в магазине 2 товара\n  1 / 2", Text(game));
            game.Run("press Enter", "wait 0.5");
            // Ten coal bring the delivery quest to 60 / 60. After the shift and its report, the
            // game is in Ready for shift 2, and the met quota has raised the quota quest to 2 / 2.
            Deliver(game, RockType.Coal, 10);
            game.Run("wait 4");
            Assert.Contains("Задание выполнено: Сдать в Мегапечь 60 кусков угля", Text(game));
            Assert.Contains("60 / 60", Text(game));
            game.Run("wait 3");
            Assert.Equal((ShiftManager.Phase.Ready, 2), (ShiftManager.Instance.Current, ShiftManager.Instance.Shift));
            Assert.Contains("Выполнить квоту двух смен\n  2 / 2", Text(game));
            // The next tier stays closed while one quest is still open.
            Assert.False(QuestBoard.Instance.IsTierOpen(1));
            // Standing at the shop, the player adds the fourth line and orders it; that purchase
            // finishes the last quest and opens tier 1 within 0.5 s.
            player.transform.position = new Vector3(76f, 0f, 13f);
            Press(game, "Screen", "Catalogue", "Line 4", "Add");
            Press(game, "Screen", "Order");
            game.Run("wait 0.5");
            Assert.True(QuestBoard.Instance.IsTierOpen(1));
            Assert.Contains("Задания выполнены: в магазине открыт уровень «Среднячок»", Text(game));
            Assert.Contains("Задания: уровень «Мастер»", Text(game));
            // The earned total shows only the 8 $ paid during this run, not the 100 $ of money the
            // save started with.
            Assert.Contains("Заработать 1800 $ за всё время\n  8 / 1800 $", Text(game));
        }

        [Fact]
        public void TheFirstShiftsGuideFollowsThePlayUpToThePaymentAndEnds()
        {
            Game game = Game.Start();
            CoopPlayer player = game.StartShift();
            // Reads the guide's goal label, giving null once no goal label is found.
            string Goal() => ((Label)game.Commands.Find("goalText"))?.text;
            // The first goal asks for the shovel to be dropped before the bucket can be taken.
            Assert.Equal("Чтобы взять ведро, выбросьте лопату: [1], затем [G]", Goal());
            // The shovel bares the coal behind the earth, then goes down behind the miner.
            game.Run("hold W 1.2", "hold Mouse 0.45", "hold Mouse 0.45");
            Vector3 at = player.transform.position, face = player.View.transform.position + player.View.transform.forward;
            // Turning by 1500 before G drops the shovel behind the miner, away from the face.
            game.Run("look 1500 0", "press G", "wait 0.5");
            Assert.Equal("Возьмите ведро [E]", Goal());
            WorldItem bucket = WorldItem.All.Single(item => item.Item == ItemType.Bucket);
            // The player is moved beside the bucket and made to look at it, so E picks it up.
            player.transform.position = new Vector3(71f, 0f, 30.4f);
            game.LookAt(bucket.transform.position);
            game.Run("press E", "wait 0.1");
            Assert.Equal("Возьмите кирку [2] и отбейте кусок угля", Goal());
            game.Run("press Digit2", "wait 0.1");
            Assert.Equal("Отбейте киркой кусок угля [ЛКМ]", Goal());
            // Back at the kept spot and facing the coal again, one dig breaks off a piece.
            player.transform.position = at;
            game.LookAt(face);
            game.Run("hold Mouse 0.45", "wait 0.5");
            Assert.Equal("Возьмите ведро [1] и соберите куски [ЛКМ]", Goal());
            // Taking the bucket, looking down and clicking collects the pieces; each finished step
            // moves the goal on to the next.
            game.Run("press Digit1", "look 0 -400", "click", "wait 2");
            Assert.Equal("Отнесите ведро к Мегапечи и поставьте на ленту [G]", Goal());
            // At the belt the bucket is set down with G, then E on the lever at 83, 1, 38.5 starts
            // the conveyor.
            player.transform.position = new Vector3(82f, 0f, 38f);
            game.LookAt(new Vector3(82f, 0.8f, 40f));
            game.Run("press G", "wait 0.5");
            Assert.Equal("Включите конвейер рычагом у ленты [E]", Goal());
            game.LookAt(new Vector3(83f, 1f, 38.5f));
            game.Run("press E", "wait 0.5");
            Assert.Equal("Лента везёт ведро в печь", Goal());
            // Six seconds later the bucket has been paid and the goal shows the amount. Seven more
            // seconds and the guide closes and the first shift counts as done.
            game.Run("wait 6");
            Assert.Equal("+" + MegaFurnace.Instance.Money + " $ в квоту смены. Выполните её до конца смены!", Goal());
            game.Run("wait 7");
            Assert.Null(game.Commands.Find("goalText"));
            Assert.True(TutorialProgress.FirstShiftDone);
        }

        [Fact]
        public void AShiftEndsWithWarningsTheLateSentBackAReportAndASave()
        {
            Game game = Game.Start();
            // A 31 s shift with a 2 s report, so the base warnings come at 30 s and 10 s left.
            Scene.Wire(game.Scene.Shifts, "shiftSeconds", 31f, "reportSeconds", 2f);
            CoopPlayer player = game.StartShift();
            // Shale is paid during the shift, then the player is moved far from the base to x 32,
            // so the end of the shift finds them away.
            Deliver(game, RockType.Shale, 20);
            player.transform.position = new Vector3(32f, 0.1f, 36f);
            game.Run("wait 1");
            Assert.Contains("До конца смены 30 с: возвращайтесь на базу", Text(game));
            game.Run("wait 20");
            Assert.Contains("До конца смены 10 с: возвращайтесь на базу", Text(game));
            // A bucket paid once the shift is over counts for the next one.
            game.Run("wait 7.3");
            // The coal goes on the belt 28.3 s into the shift, counting 1 + 20 + 7.3 s of waits.
            Deliver(game, RockType.Coal, 20);
            game.Run("wait 2.7");
            // At 31 s the shift is over. The absent player is back at the spawn, the game has
            // saved shift 2 with 100 $, and the report counts the 100 $ earned inside the shift.
            Assert.InRange(Vector3.Distance(player.transform.position, s_Spawn), 0f, 0.1f);
            Assert.Contains("Игра сохранена: следующая смена 2", Text(game));
            Assert.Contains("Смена 1 окончена\n  Квота выполнена\n  Заработано за смену: 100 $ из 40 $\n"
                + "  Вас не было на базе: вы возвращены\n  Общий счёт: 100 $", Text(game));
            Assert.Contains("115 $\n  квота 40 $\n  0:31\n  Подготовка к следующей смене через 2 с", Text(game));
            Assert.True(SaveSlots.TryRead(1, out SaveData saved, out _));
            Assert.Equal((2, 100), (saved.shift, saved.money));
            game.Run("wait 2");
            // After the 2 s report, shift 2 waits with a quota of 74 $. Once it starts, the late
            // coal shows as 17 of 74, the same 17 $ twenty coal pay in the HUD test.
            Assert.Contains("Перед сменой 2 из 7\n  Квота смены: 74 $", Text(game));
            game.Run("press Enter", "wait 0.5");
            Assert.Contains("17 / 74 $", Text(game));
        }

        [Fact]
        public void AMissedQuotaFeedsEveryoneToTheFurnaceThenTheLastSaveComesBack()
        {
            // The save is at shift 2, with a 2 s shift, 1 s report and 2 s restart. Nothing is
            // delivered, so the quota is missed.
            Game game = StartFrom(new SaveData { shift = 2 });
            Scene.Wire(game.Scene.Shifts, "shiftSeconds", 2f, "reportSeconds", 1f, "restartSeconds", 2f);
            CoopPlayer player = game.Host("slot1Continue");
            game.Run("press Enter", "wait 0.5", "press G", "wait 2");
            Assert.Contains("Квота не выполнена", Text(game));
            Assert.Contains("Мегапечь голодна. Она придёт за вами через 1 с", Text(game));
            game.Run("wait 1.5");
            // The distance to the furnace is taken 0.5 s after its 1 s countdown, then again a
            // second later; by then the miner must have been pulled more than 1 m closer.
            Vector3 mouth = game.Scene.Furnace.transform.position;
            float before = Vector3.Distance(player.transform.position, mouth);
            game.Run("wait 1");
            Assert.True(Vector3.Distance(player.transform.position, mouth) < before - 1f);
            game.Run("wait 3");
            // Three seconds on, the miner is swallowed and told the last save loads in 2 s. 2.5 s
            // later they are restored at the spawn in Ready for shift 2.
            Assert.True(player.IsSwallowed);
            Assert.Contains("Кузбас корп отстраняет вас от работы НАВСЕГДА!\n\nНо смену можно переиграть: "
                + "последнее сохранение загрузится через 2 с", Text(game));
            game.Run("wait 2.5");
            Assert.False(player.IsSwallowed);
            Assert.Contains("Загружено последнее сохранение: смена 2 заново", Text(game));
            Assert.Equal((ShiftManager.Phase.Ready, 2), (ShiftManager.Instance.Current, ShiftManager.Instance.Shift));
            Assert.InRange(Vector3.Distance(player.transform.position, s_Spawn), 0f, 0.1f);
            // The save kept no hands for this miner: the dropped shovel is gone, the start kit is back.
            Assert.DoesNotContain(WorldItem.All, item => item.Item == ItemType.Shovel);
            Assert.Equal(ItemType.Shovel, player.GetSlot(0).Item);
        }

        [Theory]
        [InlineData(6, false)]
        [InlineData(7, true)]
        public void OnlyOnTheLastShiftTheVentLetsTheCrewOutToTheCredits(int shift, bool escapes)
        {
            Game game = StartFrom(new SaveData { shift = shift });
            // Wire sets the credits' delay to 1 s, so they roll within the 3 s wait after the
            // escape.
            Scene.Wire(game.Scene.Documents.First(d => d.name == "Credits").GetComponent<CreditsRoll>(), "delay", 1f);
            CoopPlayer player = game.Host("slot1Continue");
            Assert.Contains("Перед сменой " + shift + " из 7", Text(game));
            game.Run("press Enter", "wait 0.5");
            // This spot is beside the vent, where its aim hint is checked. The exit is offered on
            // shift 7 alone, and there E leaves the miner both escaped and swallowed.
            player.transform.position = new Vector3(33f, 0.1f, 30f);
            game.Run("wait 0.2");
            Assert.Equal(escapes, AimHint(game) == "E Выбраться через вентиляцию");
            game.Run("press E", "wait 3");
            Assert.Equal((escapes, escapes), (player.IsEscaped, player.IsSwallowed));
            Assert.Equal(escapes, Text(game).Contains("Вы сбежали через вентиляцию. Кузбас корп вас больше не найдёт. Наверное."));
            Assert.Equal(escapes, Text(game).Contains("[Credits]\n  Шахтёры\n  Все, кто спустился под землю"));
            // Left while they roll, for a new game at once: it is not that player, so they fade.
            game.Run("press Escape", "ui leave");
            game.Host("slot2New");
            game.Run("wait 30");
            Assert.DoesNotContain("[Credits]", Text(game));
        }

        [Fact]
        public void TheLastShiftEndsInACollapseThatBuriesWhoIsLeft()
        {
            Game game = StartFrom(new SaveData { shift = 7 });
            // The save at shift 7 makes this the last shift; it runs for 11 s with a 2 s quake.
            Scene.Wire(game.Scene.Shifts, "shiftSeconds", 11f, "quakeSeconds", 2f);
            CoopPlayer player = game.Host("slot1Continue");
            Assert.Contains("Последняя смена: в конце её шахта рухнет.", Text(game));
            game.Run("press Enter", "wait 1.5");
            // At 1.5 s into the 11 s shift, the collapse warning counts 10 s left, and at 5.5 s
            // the vent hint shows.
            Assert.Contains("До обрушения шахты 10 с: бегите к вентиляции!", Text(game));
            game.Run("wait 4");
            Assert.Contains("Последняя смена: шахта рухнет. Вентиляция в дальней стене!", Text(game));
            game.Run("wait 6");
            // At 11.5 s the quake is under way but the miner is still free. Two seconds later,
            // still inside the mine, they are swallowed and not escaped.
            Assert.Contains("ЗЕМЛЕТРЯСЕНИЕ!", Text(game));
            Assert.False(player.IsSwallowed);
            game.Run("wait 2");
            Assert.True(player.IsSwallowed && !player.IsEscaped);
            Assert.Contains("Шахта обрушилась. Вы не успели сбежать, и Кузбас корп списывает вас вместе с оборудованием!", Text(game));
        }

        [Fact]
        public void TheScannerMarksTheFuelAheadAndTheVent()
        {
            Game game = Game.Start();
            CoopPlayer player = game.StartShift();
            // G drops the shovel, so the scanner given next is the item in hand and its hint
            // shows.
            game.Run("press G", "wait 0.5");
            Assert.True(player.Give(ItemStack.Of(ItemType.Scanner)));
            game.Run("wait 0.1");
            Assert.Equal("ЛКМ Сканировать", AimHint(game));
            ParticleSystem points = ScanMarkers.Instance.GetComponentInChildren<ParticleSystem>();
            // Counts the markers one scan adds: it runs the given commands, clicks, waits 1 s for
            // the markers, then returns the rise in particle count.
            int Marks(params string[] commands)
            {
                int before = points.particleCount;
                game.Run(commands);
                game.Run("click", "wait 1");
                return points.particleCount - before;
            }
            // The rock face ahead holds coal; the hall behind holds nothing.
            Assert.True(Marks() > 1);
            // Turned round toward the hall, a scan adds no marker at all.
            Assert.Equal(0, Marks("look 1500 0"));
            // Looking down at the grate from the cavity's floor, with only air and ground ahead.
            player.transform.position = new Vector3(31f, 0.1f, 32f);
            // From the cavity floor looking down, the single marker is the vent's grate.
            Assert.Equal(1, Marks("wait 0.1", "look 0 -500"));
        }

        [Fact]
        public void APouchWornGivesOneMoreSlotUpToFour()
        {
            Game game = Game.Start();
            CoopPlayer player = game.StartShift();
            VisualElement root = game.Scene.Documents.First(d => d.name == "Inventory").rootVisualElement;
            // Counts the inventory slots that lack the locked class.
            int Unlocked() => root.Query(className: "slot").ToList().Count(slot => !slot.ClassListContains("slot--locked"));
            game.Run("press G", "wait 0.5");
            // Two slots are open at the start, and each pouch worn opens one more.
            Assert.Equal(2, Unlocked());
            for (int slots = 3; slots <= 4; slots++)
            {
                // A given pouch comes into the hand, is worn with a click and leaves the first
                // slot empty.
                Assert.True(player.Give(ItemStack.Of(ItemType.Pouch)));
                game.Run("wait 0.1");
                Assert.Equal("ЛКМ Надеть подсумок", AimHint(game));
                game.Run("click", "wait 0.1");
                Assert.Equal((slots, true), (player.SlotCount, player.GetSlot(0).IsEmpty));
                Assert.Equal(slots, Unlocked());
            }
            // A third pouch is refused with a warning and stays in the first slot, while the count
            // stays at four.
            Assert.True(player.Give(ItemStack.Of(ItemType.Pouch)));
            game.Run("wait 0.1", "click", "wait 0.1");
            Assert.Equal("Больше ячеек не бывает", AimHint(game));
            Assert.Equal((4, ItemType.Pouch), (player.SlotCount, player.GetSlot(0).Item));
            // The tip showed twice; the warning does not count as its third showing.
            game.Run("press G", "wait 0.1");
            Assert.False(TutorialProgress.IsLearned(HintKind.Pouch));
        }

        [Fact]
        public void ATipShowsWithItsKeyThreeTimesThenCountsAsLearned()
        {
            Game game = Game.Start();
            game.StartShift();
            game.Run("press Digit2", "hold W 0.8");
            // With the pickaxe in hand at the face, the dig hint names coal. Looking down hides it
            // and looking back shows it again, and each showing counts toward the three.
            for (int shown = 1; shown <= 3; shown++)
            {
                Assert.Equal("ЛКМ Копать: Уголь", AimHint(game));
                game.Run("look 0 -500", "wait 0.2");
                Assert.Equal("", AimHint(game));
                game.Run("look 0 500", "wait 0.2");
            }
            // Digging is a habit: once learned its tip no longer shows.
            Assert.True(TutorialProgress.IsLearned(HintKind.Dig));
            Assert.Equal("", AimHint(game));
        }

        /// <summary>The shown documents' text with plain line ends.</summary>
        private static string Text(Game game) => game.Screen.Replace("\r", "");

        /// <summary>The aim hint as the Inventory document shows it, its key first; empty while hidden.</summary>
        private static string AimHint(Game game)
        {
            string key = (game.Commands.Find("aimHintKey") as Label)?.text;
            string text = (game.Commands.Find("aimHintText") as Label)?.text;
            // A missing key label leaves just the text, and a missing text label adds nothing.
            // Trim drops the joining space, so the result is empty when both labels are missing.
            return ((key != null ? key + " " : "") + text).Trim();
        }

        /// <summary>The start's scene with the save in slot 1, before its first frame.</summary>
        private static Game StartFrom(SaveData save)
        {
            Game game = Game.Start();
            // The save folder may not exist yet, so it is created before slot 1's JSON is written;
            // continuing from slot 1 then loads this save.
            Directory.CreateDirectory(Path.GetDirectoryName(SaveSlots.PathOf(1)));
            File.WriteAllText(SaveSlots.PathOf(1), JsonUtility.ToJson(save));
            return game;
        }

        /// <summary>A bucket of rock set on the belt, which then runs as for a bot's delivery.</summary>
        private static void Deliver(Game game, RockType rock, int count)
        {
            // The bucket is placed on the belt at 84, 1.2, 40 and spawned on the network before
            // SetContent fills it with the rock and count.
            WorldItem bucket = Object.Instantiate(game.Scene.ItemPrefabs[(int)ItemType.Bucket], new Vector3(84f, 1.2f, 40f), Quaternion.identity);
            bucket.NetworkObject.Spawn(true);
            bucket.SetContent(new ItemStack { ItemId = (byte)ItemType.Bucket, RockId = (byte)rock, Count = (ushort)count });
            game.Scene.Furnace.RunConveyorForDelivery();
        }

        /// <summary>A click on a button of the shop's screen where the player's aim meets it.</summary>
        private static void Press(Game game, params string[] path)
        {
            Transform button = game.Scene.Shop.transform;
            // Each name steps one child deeper from the shop's transform, so the path lists a
            // button's parents in order. A wrong name makes Find give null, and the cast below
            // then fails.
            foreach (string name in path)
                button = button.Find(name);
            Rect rect = ((RectTransform)button).rect;
            // The rect's centre is in the button's local space; TransformPoint turns it into the
            // world point the shop's aim is given.
            game.Scene.Shop.Aim(button.TransformPoint(rect.center), true);
        }
    }
}
