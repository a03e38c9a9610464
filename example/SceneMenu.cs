// The start: part of the scene (see Scene.cs). The menu, the screens, the intro, the voice chat
// and the mixer: everything a player sees before and over the mine.
using WeldeRia.Audio;
using WeldeRia.Digging;
using WeldeRia.Player;
using WeldeRia.UI;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UIElements;
using UnityEngine.Video;

namespace WeldeRia.Example
{
    public sealed partial class Scene
    {
        /// <summary>Seconds of the intro clip; the clip itself is a blank placeholder.</summary>
        private const double IntroSeconds = 5;

        private void BuildMenu()
        {
            // The menu camera looks at the preview miner standing in the hall.
            GameObject camera = Make("MenuCamera", null, new Vector3(74f, 1.6f, 32f), typeof(Camera));
            camera.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            MenuCamera = camera.transform;

            GameObject stage = Make("MenuStage", null, new Vector3(77f, 0f, 32f));
            GameObject turntable = Make("Turntable", stage.transform, Vector3.zero);
            GameObject miner = Box("PreviewMiner", turntable.transform, new Vector3(0f, 0.9f, 0f), new Vector3(0.6f, 1.8f, 0.4f), false);
            MinerOutfit preview = Wire(miner.AddComponent<MinerOutfit>(),
                "palette", Palette, "renderers", new Renderer[] { miner.GetComponent<MeshRenderer>() });

            // Sorting: the intro over everything, the pause (and settings) over the menu, the
            // credits over the game's screens.
            UIDocument intro = Document("Intro", "Intro.uxml", 100, typeof(IntroPlayer));
            UIDocument pause = Document("Pause", "Pause.uxml", 90, typeof(PauseMenu), typeof(UiSounds));
            UIDocument menu = Document("MainMenu", "MainMenu.uxml", 50, typeof(UiSounds));
            Document("Credits", "Credits.uxml", 40, typeof(CreditsRoll));
            UIDocument ready = Document("Ready", "Ready.uxml", 30, typeof(ReadyMenu), typeof(UiSounds));
            UIDocument hud = Document("Hud", "Hud.uxml", 20, typeof(FurnaceUI));
            Document("Quests", "Quests.uxml", 15, typeof(QuestsUI));
            UIDocument inventory = Document("Inventory", "Inventory.uxml", 10, typeof(InventoryUI));
            Document("Nameplates", "Nameplates.uxml", 5, typeof(NameplatesUI));
            foreach (UIDocument document in new[] { pause, menu, ready })
                Wire(document.GetComponent<UiSounds>(), "source", Source(document.gameObject));
            Wire(hud.GetComponent<FurnaceUI>(), "hudAudio", Source(hud.gameObject));

            GameObject crosshair = Make("Crosshair");
            Pause = pause.GetComponent<PauseMenu>();
            Menu = Make("SessionMenu", null, default, typeof(SessionMenu)).GetComponent<SessionMenu>();
            Wire(Menu, "menuDocument", menu, "menuCamera", camera, "menuStage", stage,
                "hud", inventory.gameObject, "crosshair", crosshair, "pauseMenu", Pause);
            Wire(Pause, "sessionMenu", Menu);
            Wire(menu.gameObject.AddComponent<MainMenuProfile>(), "menuDocument", menu, "preview", preview,
                "turntable", turntable.transform);

            var video = intro.gameObject.AddComponent<VideoPlayer>();
            video.clip = new VideoClip(IntroSeconds);
            Wire(intro.GetComponent<IntroPlayer>(), "video", video, "screen", new RenderTexture(1920, 1080, 0) { name = "IntroVideo" },
                "sound", Source(intro.gameObject));

            Make("VoiceChat", null, default, typeof(VoiceChat));
            Wire(Make("Mixer", null, default, typeof(AudioMixerVolumes)).GetComponent<AudioMixerVolumes>(),
                "mixer", Mixer = new AudioMixer());
        }
    }
}
