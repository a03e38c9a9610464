/*
 * Runs the in-game pause overlay built with UI Toolkit, which holds a main menu window, an audio
 * and voice settings window and a bot rename window. OnEnable looks up the elements and wires
 * their buttons and sliders. Sliders write their 0–100 value into GameAudioSettings or CameraJuice
 * as a 0–1 fraction, and ShowValues redraws every control whenever GameAudioSettings or the
 * followed VoiceChat raises Changed. Each frame, Update follows VoiceChat.Instance, handles Escape
 * and auto-opens the menu. The static IsOpen and s_Instance let other code check the menu's state
 * and call OpenRename.
 */
using WeldeRia.Audio;
using WeldeRia.Bots;
using WeldeRia.Digging;
using WeldeRia.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace WeldeRia.UI
{
    [RequireComponent(typeof(UIDocument))]
    public class PauseMenu : MonoBehaviour
    {
        /// <summary>
        /// USS classes are toggled on and off to hide the panel and to switch between its windows.
        /// </summary>
        const string HiddenClass = "pause--hidden";
        const string WindowHiddenClass = "xp-window--hidden";
        const string DefaultDevice = "Системное по умолчанию";
        const string VoiceActivationText = "Активация по голосу";
        const string PushToTalkText = "По кнопке";
        const string OnText = "Включено";
        const string OffText = "Выключено";
        const string StartTestText = "Проверить микрофон";
        const string StopTestText = "Остановить проверку";
        const string CopyCodeText = "Скопировать код";
        const string CodeCopiedText = "Код скопирован";

        [Tooltip("Seconds the copy button says the code has been copied.")]
        [SerializeField] float copiedTime = 1.5f;

        [SerializeField] SessionMenu sessionMenu;

        VisualElement m_Panel, m_MenuWindow, m_SettingsWindow;
        Slider m_Master, m_Sfx, m_Voice, m_CameraShake;
        Label m_MasterValue, m_SfxValue, m_VoiceValue, m_CameraShakeValue;
        Label m_DeviceName, m_VoiceMode, m_VoiceStatus;
        Slider m_Microphone;
        Label m_MicrophoneValue;
        Button m_NoiseSuppression;
        Button m_MicrophoneTest;
        VisualElement m_MicrophoneLevel;
        Button m_CopyCode;
        /// <summary>
        /// Unscaled time at which the copy button's text reverts; 0 means no revert is pending.
        /// </summary>
        float m_CopiedUntil;

        VoiceChat m_VoiceChat;

        public static bool IsOpen { get; private set; }

        /// <summary>
        /// Set when settings were opened from the session menu without a local player; Back and
        /// Escape then hide the whole panel instead of returning to the menu window.
        /// </summary>
        bool m_FromMenu;

        VisualElement m_RenameWindow;
        TextField m_BotName;
        MinerBot m_RenamedBot;

        /// <summary>
        /// Lets the static OpenRename reach the enabled menu; it is cleared in OnDisable only if it
        /// still points here.
        /// </summary>
        static PauseMenu s_Instance;

        void OnEnable()
        {
            var root = GetComponent<UIDocument>().rootVisualElement;
            root.StretchToParentSize();
            root.pickingMode = PickingMode.Ignore;
            m_Panel = root.Q("pause");
            m_MenuWindow = root.Q("menuWindow");
            m_SettingsWindow = root.Q("settingsWindow");
            m_Master = root.Q<Slider>("master");
            m_Sfx = root.Q<Slider>("sfx");
            m_Voice = root.Q<Slider>("voice");
            m_MasterValue = root.Q<Label>("masterValue");
            m_SfxValue = root.Q<Label>("sfxValue");
            m_VoiceValue = root.Q<Label>("voiceValue");
            m_CameraShake = root.Q<Slider>("cameraShake");
            m_CameraShakeValue = root.Q<Label>("cameraShakeValue");
            m_DeviceName = root.Q<Label>("deviceName");
            m_VoiceMode = root.Q<Label>("voiceMode");
            m_VoiceStatus = root.Q<Label>("voiceStatus");
            m_Microphone = root.Q<Slider>("microphone");
            m_MicrophoneValue = root.Q<Label>("microphoneValue");
            m_NoiseSuppression = root.Q<Button>("noiseSuppression");
            m_MicrophoneTest = root.Q<Button>("microphoneTest");
            m_MicrophoneLevel = root.Q("microphoneLevel");
            m_CopyCode = root.Q<Button>("copyCode");
            m_RenameWindow = root.Q("renameWindow");
            m_BotName = root.Q<TextField>("botName");
            m_BotName.maxLength = PlayerProfile.MaxNicknameLength;
            // Registered in the trickle-down phase so the field sees Enter before its children do,
            // and StopPropagation keeps the key from being handled as normal text input.
            m_BotName.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode != KeyCode.Return && e.keyCode != KeyCode.KeypadEnter) return;
                e.StopPropagation();
                SaveBotName();
            }, TrickleDown.TrickleDown);
            root.Q<Button>("renameSave").clicked += SaveBotName;
            root.Q<Button>("renameCancel").clicked += Close;
            root.Q<Button>("resume").clicked += Close;
            m_CopyCode.clicked += CopyCode;
            root.Q<Button>("settings").clicked += () => ShowSettings(true);
            root.Q<Button>("back").clicked += Back;
            root.Q<Button>("leave").clicked += Leave;
            root.Q<Button>("quit").clicked += Quit;
            root.Q<Button>("devicePrevious").clicked += () => StepDevice(-1);
            root.Q<Button>("deviceNext").clicked += () => StepDevice(1);
            root.Q<Button>("voiceModePrevious").clicked += ToggleVoiceMode;
            root.Q<Button>("voiceModeNext").clicked += ToggleVoiceMode;
            m_NoiseSuppression.clicked += () => GameAudioSettings.NoiseSuppression = !GameAudioSettings.NoiseSuppression;
            m_MicrophoneTest.clicked += ToggleMicrophoneTest;
            // Sliders run from 0 to 100 and the settings store fractions, so a slider at 75
            // becomes 0.75.
            m_Microphone.RegisterValueChangedCallback(e => GameAudioSettings.Microphone = e.newValue / 100f);
            m_Master.RegisterValueChangedCallback(e => GameAudioSettings.Master = e.newValue / 100f);
            m_Sfx.RegisterValueChangedCallback(e => GameAudioSettings.Sfx = e.newValue / 100f);
            m_Voice.RegisterValueChangedCallback(e => GameAudioSettings.Voice = e.newValue / 100f);
            // Camera shake is not covered by the Changed subscriptions below, so its slider and
            // label are redrawn here from the value read back.
            m_CameraShake.RegisterValueChangedCallback(e =>
            {
                CameraJuice.Intensity = e.newValue / 100f;
                ShowVolume(m_CameraShake, m_CameraShakeValue, CameraJuice.Intensity);
            });
            GameAudioSettings.Changed += ShowValues;
            IsOpen = false;
            s_Instance = this;
            ShowValues();
        }

        void OnDisable()
        {
            StopMicrophoneTest();
            GameAudioSettings.Changed -= ShowValues;
            // Drops the VoiceChat.Changed subscription so a disabled menu is not redrawn.
            Follow(null);
            IsOpen = false;
            m_RenamedBot = null;
            if (s_Instance == this) s_Instance = null;
        }

        /// <summary>
        /// Moves the Changed subscription to the new VoiceChat so only one instance at a time can
        /// trigger ShowValues.
        /// </summary>
        void Follow(VoiceChat voiceChat)
        {
            if (m_VoiceChat != null) m_VoiceChat.Changed -= ShowValues;
            m_VoiceChat = voiceChat;
            if (m_VoiceChat != null) m_VoiceChat.Changed += ShowValues;
        }

        void Update()
        {
            // VoiceChat.Instance is polled because it can appear or be replaced after this menu is
            // enabled.
            if (m_VoiceChat != VoiceChat.Instance)
            {
                Follow(VoiceChat.Instance);
                ShowValues();
            }

            if (m_VoiceChat != null)
                m_MicrophoneLevel.style.width = Length.Percent(m_VoiceChat.MicrophoneLevel * 100f);

            if (m_CopiedUntil > 0f && Time.unscaledTime >= m_CopiedUntil)
                ShowCopyCode();

            // ReferenceEquals checks whether a bot was set at all, while Unity's overloaded ==
            // also counts a destroyed bot as null. The rename window therefore closes when its bot
            // is destroyed or despawned.
            if (!ReferenceEquals(m_RenamedBot, null) && (m_RenamedBot == null || !m_RenamedBot.IsSpawned))
                Close();

            var keyboard = Keyboard.current;
            // When opened from the session menu, only Escape is handled, and no local player is
            // needed.
            if (m_FromMenu)
            {
                if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame) Back();
                return;
            }

            var local = CoopPlayer.Local;
            if (local == null)
            {
                // With no local player, the in-game pause menu cannot stay open.
                if (IsOpen) Show(false);
                return;
            }

            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                if (IsOpen) Close();
                else Open();
            }
            else if (!IsOpen && !ReadyMenu.IsOpen && !local.IsSwallowed && Cursor.lockState != CursorLockMode.Locked)
            {
                Open();
            }
        }

        void Open()
        {
            Show(true);
            CoopPlayer.LockCursor(false);
        }
        void Close()
        {
            Show(false);
            // Saves any pending setting changes, then locks the cursor again unless the player is
            // swallowed.
            GameAudioSettings.Flush();
            var local = CoopPlayer.Local;
            if (local != null && !local.IsSwallowed) CoopPlayer.LockCursor(true);
        }
        public static void OpenRename(MinerBot bot)
        {
            var menu = s_Instance;
            // Does nothing if the menu is already open, so a rename cannot replace an open pause
            // or settings view.
            if (menu == null || bot == null || IsOpen) return;
            // Show must come first because it clears m_RenamedBot and resets the windows; the
            // rename state is set up after it.
            menu.Show(true);
            menu.m_RenamedBot = bot;
            menu.m_MenuWindow.EnableInClassList(WindowHiddenClass, true);
            menu.m_RenameWindow.EnableInClassList(WindowHiddenClass, false);
            menu.m_BotName.SetValueWithoutNotify(bot.Nickname);
            CoopPlayer.LockCursor(false);
            var field = menu.m_BotName;
            // Focusing is delayed by 80 ms, and it is skipped if the rename was closed in the
            // meantime.
            field.schedule.Execute(() =>
            {
                if (menu.m_RenamedBot == null) return;
                field.Focus();
                field.SelectAll();
            }).StartingIn(80);
        }
        void SaveBotName()
        {
            // Sends the typed name through the bot's rename request and then closes the window.
            if (m_RenamedBot != null) m_RenamedBot.RequestRename(m_BotName.value);
            Close();
        }
        public void OpenSettingsFromMenu()
        {
            Show(true);
            // Set after Show, because Show resets m_FromMenu to false.
            m_FromMenu = true;
            ShowSettings(true);
        }
        void Back()
        {
            if (m_FromMenu) Show(false);
            else ShowSettings(false);
        }
        void Leave()
        {
            Show(false);
            GameAudioSettings.Flush();
            sessionMenu.Leave();
        }
        void CopyCode()
        {
            var code = SessionMenu.CurrentCode;
            // With no session code the button has nothing to copy, so the click is ignored.
            if (string.IsNullOrEmpty(code)) return;
            GUIUtility.systemCopyBuffer = code;
            m_CopyCode.text = CodeCopiedText;
            // For example, at an unscaled time of 10 with copiedTime 1.5, Update restores the
            // button text at 11.5.
            m_CopiedUntil = Time.unscaledTime + copiedTime;
        }
        void ShowCopyCode()
        {
            m_CopiedUntil = 0f;
            m_CopyCode.text = CopyCodeText;
            // Hides the copy button while there is no session code.
            m_CopyCode.style.display = string.IsNullOrEmpty(SessionMenu.CurrentCode)
                ? DisplayStyle.None : DisplayStyle.Flex;
        }
        void Quit()
        {
            GameAudioSettings.Flush();
            Application.Quit();
        }
        /// <summary>
        /// Every open or close resets the view to the main menu window, closes the rename window
        /// and restores the copy button.
        /// </summary>
        void Show(bool open)
        {
            IsOpen = open;
            m_FromMenu = false;
            m_Panel.EnableInClassList(HiddenClass, !open);
            m_RenamedBot = null;
            m_RenameWindow.EnableInClassList(WindowHiddenClass, true);
            m_BotName.Blur();
            ShowCopyCode();
            ShowSettings(false);
        }
        void ShowSettings(bool settings)
        {
            m_MenuWindow.EnableInClassList(WindowHiddenClass, settings);
            m_SettingsWindow.EnableInClassList(WindowHiddenClass, !settings);
            // Leaving the settings window stops any microphone test and saves the settings.
            if (settings) ShowValues();
            else
            {
                StopMicrophoneTest();
                GameAudioSettings.Flush();
            }
        }
        void ToggleMicrophoneTest()
        {
            if (m_VoiceChat != null) m_VoiceChat.SetMicrophoneTest(!m_VoiceChat.IsTestingMicrophone);
        }
        void StopMicrophoneTest()
        {
            if (m_VoiceChat != null) m_VoiceChat.SetMicrophoneTest(false);
        }

        void ShowValues()
        {
            ShowVolume(m_Master, m_MasterValue, GameAudioSettings.Master);
            ShowVolume(m_Sfx, m_SfxValue, GameAudioSettings.Sfx);
            ShowVolume(m_Voice, m_VoiceValue, GameAudioSettings.Voice);
            ShowVolume(m_CameraShake, m_CameraShakeValue, CameraJuice.Intensity);
            ShowVolume(m_Microphone, m_MicrophoneValue, GameAudioSettings.Microphone);
            m_NoiseSuppression.text = GameAudioSettings.NoiseSuppression ? OnText : OffText;
            m_MicrophoneTest.text = m_VoiceChat != null && m_VoiceChat.IsTestingMicrophone ? StopTestText : StartTestText;
            // Shows the push-to-talk key name next to the mode label, with V used when there is no
            // VoiceChat to ask.
            m_VoiceMode.text = GameAudioSettings.VoiceMode == VoiceMode.PushToTalk
                ? PushToTalkText + " (" + (m_VoiceChat != null ? m_VoiceChat.PushToTalkKeyName : "V") + ")"
                : VoiceActivationText;
            var device = GameAudioSettings.InputDevice;
            m_DeviceName.text = string.IsNullOrEmpty(device) ? DefaultDevice : device;
            m_VoiceStatus.text = m_VoiceChat != null ? m_VoiceChat.Status : string.Empty;
        }
        /// <summary>
        /// SetValueWithoutNotify keeps redraws from firing the value callbacks that write settings
        /// back. A volume of 0.456 puts the slider at 45.6 and the label at 46%.
        /// </summary>
        static void ShowVolume(Slider slider, Label label, float volume)
        {
            slider.SetValueWithoutNotify(volume * 100f);
            label.text = Mathf.RoundToInt(volume * 100f) + "%";
        }
        static void ToggleVoiceMode()
        {
            GameAudioSettings.VoiceMode = GameAudioSettings.VoiceMode == VoiceMode.PushToTalk
                ? VoiceMode.VoiceActivation : VoiceMode.PushToTalk;
        }

        /// <summary>
        /// Cycles the input device through the system default, shown as index −1, followed by each
        /// listed device. With devices [A, B], stepping forward goes default → A → B → default, and
        /// stepping back from default wraps to B. If two devices share a name, the last match is
        /// taken as the current one.
        /// </summary>
        void StepDevice(int step)
        {
            if (m_VoiceChat == null) return;
            var devices = m_VoiceChat.InputDevices;
            if (devices.Count == 0) return;
            var index = -1;
            for (var i = 0; i < devices.Count; i++)
                if (devices[i] == GameAudioSettings.InputDevice) index = i;
            index += step;
            if (index < -1) index = devices.Count - 1;
            if (index >= devices.Count) index = -1;
            GameAudioSettings.InputDevice = index < 0 ? string.Empty : devices[index];
        }
    }
}
