// The menu and the session: the slots, new game, continue, join by code, leave, the profile and
// the intro.
using System;
using System.IO;
using System.Linq;
using WeldeRia.Bots;
using WeldeRia.Digging;
using WeldeRia.Player;
using Unity.Netcode;
using Unity.Services.Authentication;
using Unity.Services.Core;
using UnityEngine;
using UnityEngine.Video;
using Xunit;

namespace WeldeRia.Tests
{
    public class MenuTests
    {
        /// <summary>
        /// The path sits under the folder that Game.FreshData puts in WELDERIA_DATA, so each test
        /// writes and reads its own slot files.
        /// </summary>
        private static string SlotPath(int slot)
            => Path.Combine(Environment.GetEnvironmentVariable("WELDERIA_DATA"), "Saves", "slot" + slot + ".json");

        private static void WriteSlot(int slot, string json)
        {
            // The Saves folder may not exist yet in a fresh data folder, and File.WriteAllText
            // does not create directories.
            Directory.CreateDirectory(Path.GetDirectoryName(SlotPath(slot)));
            File.WriteAllText(SlotPath(slot), json);
        }

        /// <summary>
        /// A fixed local time whose ToBinary form is saved as savedAt; the slot list shows it back
        /// as day.month and hours:minutes.
        /// </summary>
        private static readonly DateTime s_SavedAt = new DateTime(2024, 3, 5, 14, 7, 0, DateTimeKind.Local);

        [Fact]
        public void TheMenuOpensWithItsSlotsClockAndWindowsAndQuits()
        {
            Game game = Game.Start();
            WriteSlot(1, "{\"version\":1,\"savedAt\":" + s_SavedAt.ToBinary() + ",\"shift\":3,\"money\":120}");
            // Slot 2 is not valid JSON: the list shows it as damaged and gives it a new-game
            // button but no continue button.
            WriteSlot(2, "{ broken");
            // The intro, skipped, lifts off the menu.
            game.Run("wait 0.5", "press Space", "wait 0.7");
            string screen = game.Screen;
            Assert.StartsWith("[MainMenu]", screen);
            Assert.Contains("Смена 3 · 120 $ · 05.03 14:07", screen);
            Assert.Contains("Файл повреждён", screen);
            Assert.Contains("Создайте игру или введите код", screen);
            // The menu shows the current time; the previous minute is accepted too, in case the
            // minute turned between drawing and checking.
            Assert.True(screen.Contains(DateTime.Now.ToString("HH:mm")) || screen.Contains(DateTime.Now.AddMinutes(-1).ToString("HH:mm")));
            // Signed in: the buttons work, but a broken slot cannot be continued.
            Assert.NotNull(game.Commands.Find("slot1Continue"));
            Assert.NotNull(game.Commands.Find("slot2New"));
            Assert.Null(game.Commands.Find("slot2Continue"));

            game.Run("ui controls");
            Assert.Contains("WASD — ходьба", game.Screen);
            game.Run("ui controls");
            Assert.DoesNotContain("WASD — ходьба", game.Screen);
            game.Run("ui settings");
            Assert.Contains("Общая громкость", game.Screen);
            game.Run("ui back");
            Assert.DoesNotContain("Общая громкость", game.Screen);
            game.Run("ui quit");
            Assert.True(Engine.QuitRequested);
        }

        [Fact]
        public void ANewGameHostsASessionSpawnsTheMineAndShowsTheReadyScreenWithTheCode()
        {
            // The start's own run: the menu, a new game in slot 1, the ready screen.
            Game game = Game.Start();
            string menu = game.Run("wait 2", "show");
            Assert.Contains("[Новая игра]", menu);
            Assert.Contains("Пусто", menu);
            // After hosting, the world is spawned, slot 1 becomes the active one and the local
            // player stands at the spawn point (70, 0, 26).
            string ready = game.Run("ui slot1New", "wait 2", "show");
            Assert.True(NetworkManager.Singleton.IsHost);
            Assert.True(DigCube.Instance.IsSpawned);
            Assert.Equal(1, SaveSlots.Active);
            string code = SessionMenu.CurrentCode;
            Assert.True(Vector3.Distance(new Vector3(70f, 0f, 26f), CoopPlayer.Local.transform.position) < 0.01f);
            Assert.DoesNotContain("[MainMenu]", ready);
            // The ready screen counts shift 1 of 7 and shows the join code the session got.
            Assert.Contains("Перед сменой 1 из 7", ready);
            Assert.Contains(code, ready);
        }

        [Fact]
        public void ContinueBringsTheSaveBackAndABrokenFileHostsNothing()
        {
            Game game = Game.Start();
            // The hands are kept by the signed-in player's id, as the menu signs in.
            UnityServices.InitializeAsync();
            if (!AuthenticationService.Instance.IsSignedIn)
                AuthenticationService.Instance.SignInAnonymouslyAsync();
            // The same bucket stack, read back as a bucket of 7, fills the loose item, the bot's
            // contents and the second hand slot; item 5 comes back as a drill.
            string stack = "{\"item\":3,\"rock\":1,\"tier\":0,\"count\":7}";
            string turned = "\"rotation\":{\"x\":0,\"y\":0,\"z\":0,\"w\":1}";
            WriteSlot(1, "{\"version\":1,\"savedAt\":0,\"shift\":3,\"money\":250,\"quests\":[30,1],\"openTier\":1,"
                + "\"digs\":\"gA9gAIAGGP8=\","
                + "\"items\":[{\"stack\":" + stack + ",\"position\":{\"x\":74,\"y\":0.3,\"z\":20}," + turned + "}],"
                + "\"machines\":[{\"kind\":0,\"position\":{\"x\":78,\"y\":0,\"z\":20}," + turned + ",\"contents\":[" + stack + "],\"name\":\"Крот\"}],"
                + "\"inventories\":[{\"playerId\":\"" + AuthenticationService.Instance.PlayerId + "\",\"slotCount\":3,\"slots\":["
                + "{\"item\":5,\"rock\":0,\"tier\":1,\"count\":99}," + stack + ",{},{}]}]}");
            // Slot 2 is valid when the menu first lists it, so it gets a continue button.
            WriteSlot(2, "{\"version\":1,\"shift\":2}");
            game.Run("wait 0.5");
            // Before loading, this point is still rock; the saved digs clear it, as checked after
            // continuing.
            Assert.True(DigCube.Instance.SolidAt(new Vector3(62f, 1.5f, 26f)));

            // The file broke after the list was read: it is reported and nothing is hosted.
            WriteSlot(2, "{\"version\":7,\"shift\":2}");
            // Rewritten with version 7 after listing, slot 2 fails at continue time, and its
            // continue button goes away once the error is shown.
            game.Run("ui slot2Continue", "wait 0.5");
            Assert.Contains("Слот 2 не удалось прочитать", game.Screen);
            Assert.Contains("Файл повреждён", game.Screen);
            Assert.False(NetworkManager.Singleton.IsListening);
            Assert.Null(game.Commands.Find("slot2Continue"));

            game.Run("ui slot1Continue", "wait 1");
            Assert.Equal(3, ShiftManager.Instance.Shift);
            Assert.Equal(250, MegaFurnace.Instance.Money);
            Assert.Equal(30, QuestBoard.Instance.ProgressOf(0));
            Assert.Equal(1, QuestBoard.Instance.ProgressOf(1));
            Assert.Equal(1, QuestBoard.Instance.OpenTier);
            Assert.False(DigCube.Instance.SolidAt(new Vector3(62f, 1.5f, 26f)));
            // Only spawned items count; the one loaded from the save is a bucket holding 7.
            WorldItem item = Assert.Single(WorldItem.All, i => i.IsSpawned);
            Assert.Equal(ItemStack.Of(ItemType.Bucket).Item, item.Content.Item);
            Assert.Equal(7, item.Content.Count);
            // The machine of kind 0 comes back as a miner bot with its saved name and bucket.
            MinerBot bot = Assert.Single(MinerBot.All);
            Assert.Equal("Крот", bot.Nickname);
            Assert.Equal(7, bot.Bucket.Count);
            CoopPlayer player = CoopPlayer.Local;
            // The hands take slotCount, 3, from the save, with the drill's tier-1 stack of 99
            // first.
            Assert.Equal(3, player.SlotCount);
            Assert.Equal(ItemType.Drill, player.GetSlot(0).Item);
            Assert.Equal(99, player.GetSlot(0).Count);
            Assert.Equal(ItemType.Bucket, player.GetSlot(1).Item);
            Assert.Contains("Перед сменой 3 из 7", game.Screen);
        }

        [Fact]
        public void AJoinCodeIsNormalisedWrittenBackAndRefusedWithoutASession()
        {
            Game game = Game.Start();
            game.Run("wait 0.5");
            // Each pair is what is typed and the code it must become; the first shows spaces and
            // the dash dropped and letters upper-cased.
            foreach ((string typed, string code) in new[]
            {
                ("  ab-12 x ", "AB12X"),
                ("welderia://join:фи1ц", "AB1W"),
                ("a:b:Qфы9", "Q9"),
            })
            {
                game.Run("set code " + typed, "press Enter", "wait 0.2");
                string screen = game.Screen;
                // The field is rewritten with the normalised code, and the join fails because no
                // session has it, so nothing listens.
                Assert.Contains("Код сессии: «" + code + "»", screen);
                Assert.Contains("Ошибка: Session not found: no session has the code " + code + ".", screen);
                Assert.False(NetworkManager.Singleton.IsListening);
            }
            // Only separators normalise to an empty code, and the join button then asks for one
            // instead of trying.
            game.Run("set code -- :", "ui join");
            Assert.Contains("Введите код сессии", game.Screen);
            Assert.Contains("Код сессии: «»", game.Screen);
        }

        [Fact]
        public void LeavingFromThePauseReturnsToTheMenuAndRereadsTheSlots()
        {
            Game game = Game.Start();
            game.Host("slot2New");
            // Written while hosting, so it can only show up if leaving reads the slots again.
            WriteSlot(1, "{\"version\":1,\"savedAt\":" + s_SavedAt.ToBinary() + ",\"shift\":4,\"money\":90}");
            // Escape opens the pause menu, whose leave button ends the session.
            game.Run("press Escape", "ui leave", "wait 0.5");
            string screen = game.Screen;
            Assert.DoesNotContain("[Pause]", screen);
            Assert.Contains("Смена 4 · 90 $", screen);
            Assert.Contains("Пусто", screen);
            Assert.Contains("Отключено. Создайте игру или введите код", screen);
            // Leaving clears the local player and the join code, and the active slot goes back to
            // 0.
            Assert.Null(CoopPlayer.Local);
            Assert.Null(SessionMenu.CurrentCode);
            Assert.False(NetworkManager.Singleton.IsListening);
            Assert.Equal(0, SaveSlots.Active);
            Assert.NotNull(game.Commands.Find("slot1Continue"));
        }

        [Fact]
        public void TheProfileKeepsASanitisedNameAndAnOutfitAndTheDragTurnsThePreview()
        {
            Game game = Game.Start();
            // Set before the menu's first frames, so the preview starts in outfit 1.
            PlayerPrefs.SetInt("profile.outfit", 1);
            game.Run("wait 0.5");
            MinerOutfit preview = UnityEngine.Object.FindObjectsByType<MinerOutfit>().Single(o => o.name == "PreviewMiner");
            Assert.Equal(1, preview.Current);
            Assert.Contains(preview.Palette[1].name, game.Screen);

            // The field takes 16 characters, the name drops the space they end with; the field
            // shows the name as kept once the focus leaves it.
            game.Run("set nickname Иван Васильевич Грозный");
            // The field cuts the typed name to 16 characters, ending in a space, and the kept
            // nickname drops that space.
            Assert.Equal("Иван Васильевич", PlayerProfile.Nickname);
            Assert.Contains("Имя: «Иван Васильевич »", game.Screen);
            // Choosing a swatch moves the focus off the field, which then shows the trimmed name;
            // swatch 3 selects outfit index 2 and saves it to profile.outfit.
            game.Run("ui swatch 3");
            Assert.Contains("Имя: «Иван Васильевич»", game.Screen);
            Assert.Equal(2, preview.Current);
            Assert.Equal(2, PlayerPrefs.GetInt("profile.outfit", -1));
            Assert.Contains(preview.Palette[2].name, game.Screen);

            Transform turntable = preview.transform.parent;
            // A 100-pixel drag turns the turntable by -45 degrees, and within 5 seconds it turns
            // back to 0.
            game.Run("drag dragZone 100");
            Assert.Equal(-45f, Mathf.DeltaAngle(0f, turntable.localEulerAngles.y), 1);
            game.Run("wait 5");
            Assert.Equal(0f, Mathf.DeltaAngle(0f, turntable.localEulerAngles.y), 0);
        }

        [Fact]
        public void TheIntroPlaysAtStartAndAKeySkipsItOnlyAfterAMoment()
        {
            Game game = Game.Start();
            VideoPlayer video = UnityEngine.Object.FindObjectsByType<VideoPlayer>().Single();
            // Space 0.1 s in is ignored and the video keeps playing; 0.6 s in it starts the fade,
            // and 0.7 s later the picture is gone and the video stopped.
            game.Run("wait 0.1", "press Space");
            Assert.True(video.isPlaying);
            Assert.Contains("(picture: IntroVideo)", game.Screen);
            game.Run("wait 0.5", "press Space");
            Assert.Contains("(picture: IntroVideo, fading)", game.Screen);
            game.Run("wait 0.7");
            Assert.DoesNotContain("IntroVideo", game.Screen);
            Assert.False(video.isPlaying);
        }
    }
}
