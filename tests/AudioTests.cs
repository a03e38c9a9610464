// Sound: the settings' bounds and the clip variations.
using WeldeRia.Audio;
using UnityEngine;
using Xunit;

namespace WeldeRia.Tests
{
    public class AudioTests
    {
        [Fact]
        public void SettingsClampAndTellOnlyOfChanges()
        {
            Game.FreshData();
            int changes = 0;
            GameAudioSettings.Changed += () => changes++;
            GameAudioSettings.Master = 1.7f;
            GameAudioSettings.Microphone = 3f;
            GameAudioSettings.Sfx = -1f;
            Assert.Equal(1f, GameAudioSettings.Master);
            Assert.Equal(2f, GameAudioSettings.Microphone);
            Assert.Equal(0f, GameAudioSettings.Sfx);
            // Three setters ran but only two changes are expected, so one clamped result must
            // equal the value that setting already held after FreshData; a set that leaves the
            // value as it was raises no Changed event.
            Assert.Equal(2, changes);
            GameAudioSettings.VoiceMode = VoiceMode.PushToTalk;
            // Changing the voice mode raises the same Changed event as the volume setters.
            Assert.Equal(3, changes);
        }

        [Fact]
        public void ASoundSetNeverPicksTheSameClipTwiceInARow()
        {
            var set = new SoundSet { clips = new[] { AudioClip.Create("a", 10, 1, 10, false), AudioClip.Create("b", 10, 1, 10, false) } };
            AudioClip last = null;
            for (int i = 0; i < 50; i++)
            {
                AudioClip clip = set.Pick();
                // On the first pass last is null, so this only asks that Pick return a clip; with
                // two clips and no repeats allowed, the 50 picks must alternate between a and b.
                Assert.NotSame(last, clip);
                last = clip;
            }
        }
    }
}
