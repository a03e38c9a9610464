// Around the game: the pause and its settings, the voice chat, the sound, the HUD and the name tags.
using System.IO;
using System.Linq;
using WeldeRia.Audio;
using WeldeRia.Bots;
using WeldeRia.Digging;
using WeldeRia.Example;
using WeldeRia.Player;
using WeldeRia.UI;
using Unity.Services.Multiplayer;
using Unity.Services.Vivox;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace WeldeRia.Tests
{
    /// <summary>
    /// Each test starts its own game with Game.Start, drives it with text commands through Run,
    /// then checks the printed screen text, the static settings and the voice service's state.
    /// StartShift is called first wherever a running shift is needed rather than the main menu.
    /// </summary>
    public class ScreenTests
    {
        /// <summary>
        /// Takes the first scene document with the given name and returns its AudioSource; First
        /// throws when no document has that name, so a renamed document fails the test at this
        /// lookup.
        /// </summary>
        private static AudioSource SourceOf(Game game, string document)
            => game.Scene.Documents.First(d => d.name == document).GetComponent<AudioSource>();

        [Fact]
        public void EscapeOpensAndClosesThePauseWhichCopiesTheCodeAndQuits()
        {
            Game game = Game.Start();
            game.StartShift();
            // The first Escape opens the pause and frees the cursor so the menu can be clicked;
            // the second closes it and locks the cursor again for looking around.
            game.Run("press Escape");
            Assert.True(PauseMenu.IsOpen);
            Assert.Contains("[Pause]\n  Пауза", game.Screen);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            game.Run("press Escape");
            Assert.False(PauseMenu.IsOpen);
            Assert.DoesNotContain("Пауза", game.Screen);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

            // Reopens the pause and presses its copy button, which must put the session menu's
            // current code on the system clipboard and swap the button's label for the copied
            // notice.
            game.Run("press Escape", "ui copyCode");
            Assert.Equal(SessionMenu.CurrentCode, GUIUtility.systemCopyBuffer);
            Assert.Contains("[Код скопирован]", game.Screen);
            // After 1.6 s the label is back to its normal text, so the copied notice lasts less
            // than that.
            game.Run("wait 1.6");
            Assert.Contains("[Скопировать код]", game.Screen);
            // Quitting is checked through the engine's quit request flag.
            game.Run("ui quit");
            Assert.True(Engine.QuitRequested);
        }

        [Fact]
        public void TheSettingsChangeTheVolumesShakeAndVoiceAndAreKept()
        {
            Game game = Game.Start();
            game.StartShift();
            // The sliders take percent: master 40 is stored as 0.4, cameraShake 25 as 0.25 and
            // microphone 150 as 1.5, each value divided by 100.
            game.Run("press Escape", "ui settings", "set master 40", "set voice 0", "set cameraShake 25", "set microphone 150");
            Assert.Equal(0.4f, GameAudioSettings.Master, 3);
            Assert.Equal(0f, GameAudioSettings.Voice);
            Assert.Equal(0.25f, CameraJuice.Intensity, 3);
            Assert.Equal(1.5f, GameAudioSettings.Microphone, 3);
            // They reach the voice devices: the silenced voice mutes the output, the gain boosts the input.
            Assert.True(VivoxService.Instance.IsOutputDeviceMuted);
            // At 150 % the microphone is unmuted and the input device volume handed to Vivox reads
            // 8, a number the screen itself does not show.
            Assert.Equal((false, 8), (VivoxService.Instance.IsInputDeviceMuted, VivoxService.Instance.InputDeviceVolume));
            string screen = game.Screen;
            Assert.Contains("Общая громкость: 40", screen);
            Assert.Contains("150%", screen);
            // Offline only the system's default microphone is there: stepping stays on it.
            game.Run("ui deviceNext");
            Assert.Contains("Системное по умолчанию", game.Screen);
            // The stored input device keeps its starting value after the step, since the list
            // offline holds just the one entry.
            Assert.Equal("", GameAudioSettings.InputDevice);

            // One step of the voice mode lands on push-to-talk, and the noise suppression button
            // turns Vivox's global suppression off.
            game.Run("ui voiceModeNext", "ui noiseSuppression");
            Assert.Equal(VoiceMode.PushToTalk, GameAudioSettings.VoiceMode);
            Assert.False(VivoxService.Instance.VivoxGlobalAudioSettings.NoiseSuppressionEnabled);
            screen = game.Screen;
            Assert.Contains("По кнопке (V)", screen);
            Assert.Contains("[Выключено]", screen);

            // The microphone test joins an echo channel named with the welderia_echo prefix; going
            // back out of the settings ends the test and leaves that channel.
            game.Run("ui microphoneTest", "wait 0.1");
            Assert.True(VoiceChat.Instance.IsTestingMicrophone);
            Assert.Contains("[Остановить проверку]", game.Screen);
            Assert.Contains(VivoxService.Instance.ActiveChannels.Keys, c => c.StartsWith("welderia_echo"));
            game.Run("ui back", "wait 0.1");
            Assert.False(VoiceChat.Instance.IsTestingMicrophone);
            Assert.DoesNotContain(VivoxService.Instance.ActiveChannels.Keys, c => c.StartsWith("welderia_echo"));
            // The changed settings reach the prefs file on disk, with master as 0.4 and
            // push-to-talk stored as mode 1.
            string prefs = File.ReadAllText(Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"));
            Assert.Contains("\"audio.master\":0.4", prefs);
            Assert.Contains("\"voice.mode\":1", prefs);
        }

        [Fact]
        public void TheVoiceChannelIsJoinedTalksOnVAndIsLeftWithTheSession()
        {
            Game game = Game.Start();
            game.StartShift();
            // The hosted session is found by the code the session menu shows. Its voice channel is
            // welderia_ followed by the session id with the dashes removed.
            ISession session = MultiplayerService.Instance.Sessions.Values.Single(s => s.Code == SessionMenu.CurrentCode);
            string channel = "welderia_" + session.Id.Replace("-", "");
            VoiceChat voice = VoiceChat.Instance;
            Assert.Contains(channel, VivoxService.Instance.ActiveChannels.Keys);
            // In the starting voice mode the player transmits as soon as the channel is joined.
            Assert.True(voice.IsTransmitting);

            // After the switch to push-to-talk, transmitting stops within one 0.1 s step, and no
            // channel transmits until V is held.
            GameAudioSettings.VoiceMode = VoiceMode.PushToTalk;
            game.Run("wait 0.1");
            Assert.False(voice.IsTransmitting);
            Assert.Empty(VivoxService.Instance.TransmittingChannels);
            // Holding V transmits into the session's channel alone, and releasing it stops again.
            InputState.SetDown(Key.V, true);
            game.Run("wait 0.1");
            Assert.True(voice.IsTransmitting);
            Assert.Equal(new[] { channel }, VivoxService.Instance.TransmittingChannels);
            InputState.SetDown(Key.V, false);
            game.Run("wait 0.1");
            Assert.False(voice.IsTransmitting);
            Assert.Empty(VivoxService.Instance.TransmittingChannels);

            // The settings report the joined channel with the hold-V hint, matching the
            // push-to-talk mode set above.
            game.Run("press Escape", "ui settings");
            Assert.Contains("Голосовой чат подключён. Говорите, удерживая V", game.Screen);
            // Leaving the session leaves its voice channel within 0.5 s, and the status falls back
            // to the message that voice starts once in a game.
            game.Run("ui back", "ui leave", "wait 0.5");
            Assert.DoesNotContain(channel, VivoxService.Instance.ActiveChannels.Keys);
            Assert.Equal("Голосовой чат включится после входа в игру", voice.Status);
        }

        [Fact]
        public void TheMixerFollowsTheSettingsAndTheAmbienceCrossFadesByPlace()
        {
            Game game = Game.Start();
            // Before the first frame the mixer has no voice level to read. One 0.1 s step sets it
            // to 0 dB, the level for full volume.
            Assert.False(game.Scene.Mixer.GetFloat("VoiceVolume", out _));
            game.Run("wait 0.1");
            Assert.True(game.Scene.Mixer.GetFloat("VoiceVolume", out float voice));
            Assert.Equal(0f, voice);
            // Settings reach the mixer in decibels as 20·log10 of the value: 0.25 gives
            // 20·log10(0.25) ≈ -12.04 dB. Zero has no logarithm, so it is held at the -80 dB
            // floor.
            GameAudioSettings.Sfx = 0.25f;
            GameAudioSettings.Master = 0f;
            game.Scene.Mixer.GetFloat("SfxVolume", out float sfx);
            game.Scene.Mixer.GetFloat("MasterVolume", out float master);
            Assert.Equal(-12.04f, sfx, 2);
            Assert.Equal(-80f, master);

            // The menu camera stands in the hall; a player three metres off the block hears both.
            AudioSource cave = game.Scene.Ambience.transform.Find("CaveLoop").GetComponent<AudioSource>();
            AudioSource hall = game.Scene.Ambience.transform.Find("HallLoop").GetComponent<AudioSource>();
            // At the menu the hall loop plays at full volume and the cave loop is silent.
            Assert.Equal(0f, cave.volume);
            Assert.Equal(1f, hall.volume);
            CoopPlayer player = game.Host();
            player.transform.position = new Vector3(67f, 0f, 26f);
            // After 0.3 s the cave loop has risen only part way, to between 0.1 and 0.3, so the
            // change is a fade and not a jump; a second later both loops settle near 0.5.
            game.Run("wait 0.3");
            Assert.InRange(cave.volume, 0.1f, 0.3f);
            game.Run("wait 1");
            Assert.Equal(0.5f, cave.volume, 1);
            Assert.Equal(0.5f, hall.volume, 1);
        }

        [Fact]
        public void ThePoolTakesAFreeSourceAndTheNextInTurnWhenAllAreBusy()
        {
            Game game = Game.Start();
            // The pool's sources are read in child order, the order in which PlayAt is expected to
            // hand them out.
            AudioSource[] sources = game.Scene.Pool.GetComponentsInChildren<AudioSource>();
            // One channel of 44100 samples at 44100 Hz makes a one-second clip, so every source is
            // still playing through the 0.5 s wait below.
            var sound = new SoundSet { clips = new[] { AudioClip.Create("knock", 44100, 1, 44100, false) } };
            // A sound set with no clips plays nothing and gives null instead of a source.
            Assert.Null(game.Scene.Pool.PlayAt(new SoundSet(), Vector3.zero));
            for (int i = 0; i < sources.Length; i++)
            {
                AudioSource source = game.Scene.Pool.PlayAt(sound, new Vector3(i, 0f, 0f));
                Assert.Same(sources[i], source);
                Assert.Equal(new Vector3(i, 0f, 0f), source.transform.position);
                Assert.True(source.isPlaying);
            }
            // With every source busy, the next in turn wraps around to the first.
            Assert.Same(sources[0], game.Scene.Pool.PlayAt(sound, Vector3.zero));
            game.Run("wait 0.5");
            // The stopped fourth source is the only free one, so it is taken ahead of the next in
            // turn, which would have been the second.
            sources[3].Stop();
            Assert.Same(sources[3], game.Scene.Pool.PlayAt(sound, Vector3.zero));
        }

        [Fact]
        public void ADroppedToolKnocksWhenItLands()
        {
            Game game = Game.Start();
            game.StartShift();
            // G drops the held shovel. After 0.2 s it is still silent, and by 0.8 s it has landed
            // and its own AudioSource plays the knock.
            game.Run("press G", "wait 0.2");
            AudioSource knock = WorldItem.All.First(i => i.Item == ItemType.Shovel).GetComponent<AudioSource>();
            Assert.False(knock.isPlaying);
            game.Run("wait 0.6");
            Assert.True(knock.isPlaying);
        }

        [Fact]
        public void AButtonClicksAndSoundsOnceWhenThePointerComesOverIt()
        {
            Game game = Game.Start();
            game.Run("wait 0.1");
            // The main menu document carries the UI sound source. Clicking the controls button
            // starts it, and 1.1 s later it has stopped.
            AudioSource source = SourceOf(game, "MainMenu");
            Assert.False(source.isPlaying);
            game.Run("ui controls");
            Assert.True(source.isPlaying);
            game.Run("wait 1.1");
            Assert.False(source.isPlaying);

            // With the click silenced, the hover alone: once a button, as the pointer comes to it.
            Scene.Wire(source.GetComponent<UiSounds>(), "click", new SoundSet());
            // The pointer already rests on the controls button from the click above, so clicking
            // it again gives no hover, and with the click silenced nothing plays.
            game.Run("ui controls");
            Assert.False(source.isPlaying);
            // Going to the settings button brings the pointer onto a new button, which plays the
            // hover.
            game.Run("ui settings");
            Assert.True(source.isPlaying);
        }

        [Fact]
        public void TheHudShowsTimerMoneyQuotaAndNotices()
        {
            Game game = Game.Start();
            // Wire sets the shift manager's shiftSeconds to 8 before StartShift, so the timer
            // starts at 0:08.
            Scene.Wire(game.Scene.Shifts, "shiftSeconds", 8f);
            game.StartShift();
            string screen = game.Screen;
            Assert.Contains("До конца смены\n  0:08", screen);
            Assert.Contains("Счёт\n  0 $", screen);
            Assert.Contains("Квота смены\n  0 / 40 $", screen);

            // A bucket of twenty coal goes into the furnace's mouth.
            WorldItem bucket = WorldItem.All.First(i => i.Item == ItemType.Bucket);
            // Twenty coal placed in a bucket at the furnace's mouth are paid within 0.1 s as 17 $.
            bucket.SetContent(new ItemStack { ItemId = (byte)ItemType.Bucket, RockId = (byte)RockType.Coal, Count = 20 });
            bucket.transform.position = new Vector3(88f, 1.3f, 40f);
            game.Run("wait 0.1");
            Assert.Equal(17, MegaFurnace.Instance.Money);
            screen = game.Screen;
            // The quota takes the payment at once, while the score keeps its old value beside the
            // +17 $ notice; a second later the score reads 17 $ as well.
            Assert.Contains("+17 $", screen);
            Assert.Contains("17 / 40 $", screen);
            Assert.DoesNotContain("Счёт\n  17 $", screen);
            game.Run("wait 1");
            Assert.Contains("Счёт\n  17 $", game.Screen);

            // A notice sent through HudNotice shows on the next frame and is gone 4 s later.
            HudNotice.Show("Проверка связи");
            game.Run("wait 0.1");
            Assert.Contains("Проверка связи", game.Screen);
            game.Run("wait 4");
            Assert.DoesNotContain("Проверка связи", game.Screen);
        }

        [Fact]
        public void NameTagsShowOverTheNearestBotsAndNoneForTheLonePlayer()
        {
            Game game = Game.Start();
            game.StartShift();
            // Five bots in front of the player, one farther each; there are four tags for bots.
            var bots = new MinerBot[5];
            for (int i = 0; i < bots.Length; i++)
            {
                // The bots stand 1.5 m apart along z from 26: at 26, 27.5, 29, 30.5 and 32. The
                // fifth, at 32, is the farthest and is left without a tag.
                bots[i] = Object.Instantiate(game.Scene.BotPrefab, new Vector3(67f, 0f, 26f + 1.5f * i), Quaternion.identity);
                bots[i].NetworkObject.Spawn();
            }
            // A sixth bot is placed apart from the row, at x 74, and must get no tag either.
            var behind = Object.Instantiate(game.Scene.BotPrefab, new Vector3(74f, 0f, 26f), Quaternion.identity);
            behind.NetworkObject.Spawn();
            game.Run("wait 0.1");
            string screen = game.Screen;
            Assert.Contains("[Nameplates]", screen);
            foreach (MinerBot bot in bots.Take(4))
                Assert.Contains(bot.Nickname, screen);
            Assert.DoesNotContain(bots[4].Nickname, screen);
            Assert.DoesNotContain(behind.Nickname, screen);
            // Only the text after the nameplates heading is searched, so the local nickname shown
            // by other documents does not count against it.
            Assert.DoesNotContain(CoopPlayer.Local.Nickname, screen.Substring(screen.IndexOf("[Nameplates]")));

            // Opening the pause takes the nameplates off the screen.
            game.Run("press Escape");
            Assert.DoesNotContain("[Nameplates]", game.Screen);
        }
    }
}
