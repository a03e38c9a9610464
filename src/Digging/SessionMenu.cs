using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WeldeRia.Audio;
using WeldeRia.UI;
using Unity.Netcode;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Lobbies;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.UIElements;

namespace WeldeRia.Digging
{
    /// <summary>
    /// The main menu: create a game or join one by code.
    /// </summary>
    public class SessionMenu : MonoBehaviour
    {
        /// <summary>
        /// Slots are numbered 1..SaveSlotCount in element names and SaveSlots calls. The arrays
        /// below are indexed by slot - 1.
        /// </summary>
        const int SaveSlotCount = SaveSlots.Count;

        [Tooltip("Main menu document (Assets/UI/MainMenu/MainMenu.uxml). It stays enabled; the menu is hidden by style.")]
        [SerializeField] UIDocument menuDocument;
        [SerializeField] GameObject menuCamera;
        [Tooltip("The miner standing in the hall for the character preview; shown only with the menu.")]
        [SerializeField] GameObject menuStage;
        [Tooltip("In-game HUD (inventory), hidden while the menu is open.")]
        [SerializeField] GameObject hud;
        [Tooltip("Crosshair in the middle of the screen, hidden while the menu is open.")]
        [SerializeField] GameObject crosshair;
        [SerializeField] int maxPlayers = 6;
        [Tooltip("Pause menu: its settings window also opens from the main menu.")]
        [SerializeField] PauseMenu pauseMenu;

        VisualElement m_Menu;
        VisualElement m_ControlsWindow;
        readonly Button[] m_ContinueButtons = new Button[SaveSlotCount];
        readonly Button[] m_NewButtons = new Button[SaveSlotCount];
        readonly Label[] m_SlotInfo = new Label[SaveSlotCount];
        /// <summary>
        /// Whether each slot read as a valid save at the last ShowSlots. Continue stays disabled
        /// for a slot without one, even while the menu is interactable.
        /// </summary>
        readonly bool[] m_SlotSaved = new bool[SaveSlotCount];
        Button m_JoinButton;
        Button m_QuitButton;
        TextField m_CodeInput;
        Label m_StatusText;
        Label m_Clock;
        string m_ClockMinute;
        ISession m_Session;
        /// <summary>
        /// Set for the whole of Run, so a second host or join click while one is in flight is
        /// dropped.
        /// </summary>
        bool m_Busy;

        /// <summary>
        /// Letters at the same index sit on the same key in both layouts, so an index into one maps
        /// into the other. Both strings must stay the same length and in step.
        /// </summary>
        const string RussianLayout = "ЙЦУКЕНГШЩЗФЫВАПРОЛДЯЧСМИТЬ";
        const string LatinLayout = "QWERTYUIOPASDFGHJKLZXCVBNM";
        const int StaleCleanupTimeoutMs = 8000;
        /// <summary>
        /// Shown once by OnClientStopped in place of the default message, then cleared.
        /// </summary>
        string m_StopReason;
        const string HiddenWindow = "xp-window--hidden";

        /// <summary>
        /// The code of the session the client is in; null while not in one.
        /// </summary>
        public static string CurrentCode { get; private set; }

        /// <summary>
        /// Relay over DTLS instead of plain UDP.
        /// </summary>
        static NetworkOptions RelayOptions => new NetworkOptions { RelayProtocol = RelayProtocol.DTLS };

        async void Start()
        {
            VisualElement root = menuDocument.rootVisualElement;
            m_Menu = root.Q("mainMenu");
            m_ControlsWindow = root.Q("controlsWindow");
            for (int i = 0; i < SaveSlotCount; i++)
            {
                // Copied inside the loop so each lambda captures its own 1-based slot rather than
                // the shared loop variable.
                int slot = i + 1;
                m_ContinueButtons[i] = root.Q<Button>("slot" + slot + "Continue");
                m_NewButtons[i] = root.Q<Button>("slot" + slot + "New");
                m_SlotInfo[i] = root.Q<Label>("slot" + slot + "Info");
                m_ContinueButtons[i].clicked += () => OnHostClicked(slot, true);
                m_NewButtons[i].clicked += () => OnHostClicked(slot, false);
            }
            m_JoinButton = root.Q<Button>("join");
            m_QuitButton = root.Q<Button>("quit");
            m_CodeInput = root.Q<TextField>("code");
            m_StatusText = root.Q<Label>("status");
            m_Clock = root.Q<Label>("clock");

            m_JoinButton.clicked += OnJoinClicked;
            m_QuitButton.clicked += Application.Quit;
            // Toggles the window: opens it when hidden, closes it otherwise.
            root.Q<Button>("controls").clicked += () => ShowControls(m_ControlsWindow.ClassListContains(HiddenWindow));
            root.Q<Button>("controlsClose").clicked += () => ShowControls(false);
            root.Q<Button>("settings").clicked += () =>
            {
                ShowControls(false);
                pauseMenu.OpenSettingsFromMenu();
            };
            // Enter in the field joins, same as the button.
            m_CodeInput.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                {
                    OnJoinClicked();
                }
            }, TrickleDown.TrickleDown);
            ShowControls(false);

            // Client went up or down: the menu camera goes off when it starts, and the
            // menu comes back whatever brought the connection down.
            if (NetworkManager.Singleton != null)
            {
                // Both handlers are removed again in OnDestroy.
                NetworkManager.Singleton.OnClientStarted += OnClientStarted;
                NetworkManager.Singleton.OnClientStopped += OnClientStopped;
            }

            ShowSlots();
            ShowMenu(true);
            // Everything stays disabled until sign-in succeeds. If sign-in fails, only the error
            // is shown and the buttons stay off.
            SetInteractable(false);
            SetStatus("Подключение к Unity Services...");

            try
            {
                await EnsureSignedIn();
                SetStatus("Создайте игру или введите код");
                SetInteractable(true);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                SetStatus("Ошибка Unity Services: " + e.Message);
            }
        }

        void OnDestroy()
        {
            CurrentCode = null;
            if (NetworkManager.Singleton == null)
            {
                return;
            }
            NetworkManager.Singleton.OnClientStarted -= OnClientStarted;
            NetworkManager.Singleton.OnClientStopped -= OnClientStopped;
        }

        void OnClientStarted()
        {
            menuCamera.SetActive(false);
        }

        /// <summary>
        /// Does only the steps not done yet, so calling it again repeats no work.
        /// </summary>
        static async Task EnsureSignedIn()
        {
            if (UnityServices.State != ServicesInitializationState.Initialized)
            {
                await UnityServices.InitializeAsync();
            }
            if (!AuthenticationService.Instance.IsSignedIn)
            {
                await AuthenticationService.Instance.SignInAnonymouslyAsync();
            }
        }

        async void OnHostClicked(int slot, bool continueSaved)
        {
            if (m_Busy)
            {
                return;
            }
            SaveData data = null;
            // An unreadable slot refreshes the slot list so its buttons match the file, and
            // nothing is hosted.
            if (continueSaved && !SaveSlots.TryRead(slot, out data, out bool broken))
            {
                ShowSlots();
                SetInteractable(true);
                SetStatus("Слот " + slot + " не удалось прочитать");
                return;
            }
            // The slot is recorded before the session exists and is dropped below if creation does
            // not complete.
            SaveSlots.BeginHost(slot, data);
            await Run(data != null ? "Загрузка слота " + slot + "..." : "Создание сессии...",
                async () =>
                {
                    SessionOptions options = new SessionOptions { MaxPlayers = maxPlayers }
                        .WithRelayNetwork()
                        .WithNetworkOptions(RelayOptions);
                    m_Session = await MultiplayerService.Instance.CreateSessionAsync(options);
                });
            // Run catches every failure, so a null session here means creation did not finish.
            if (m_Session == null)
            {
                SaveSlots.End();
            }
        }

        async void OnJoinClicked()
        {
            if (m_Busy)
            {
                return;
            }

            // The normalized text is written back so the player sees exactly what will be sent.
            string code = NormalizeCode(m_CodeInput.value);
            m_CodeInput.value = code;
            if (string.IsNullOrEmpty(code))
            {
                SetStatus("Введите код сессии");
                return;
            }
            // A join never carries a save slot, so any pending host slot is cleared first.
            SaveSlots.End();

            await Run("Подключение к " + code + "...",
                async () =>
                {
                    JoinSessionOptions options = new JoinSessionOptions().WithNetworkOptions(RelayOptions);
                    try
                    {
                        m_Session = await MultiplayerService.Instance.JoinSessionByCodeAsync(code, options);
                    }
                    catch (Exception e) when (IsAlreadyMember(e))
                    {
                        // A dropped connection can leave the old session behind; join once more
                        // for a fresh connection handshake instead of giving up.
                        Debug.LogWarning("[Session] Join refused as already a member, leaving and retrying: " + e.Message);
                        await LeaveStaleSessions();
                        // This second attempt has no retry of its own; a further refusal reaches
                        // Run and shows as an error.
                        m_Session = await MultiplayerService.Instance.JoinSessionByCodeAsync(code, options);
                    }
                });
        }

        /// <summary>
        /// Junk around the code, another layout and a pasted "prefix:code" all settle
        /// to what the code is made of: upper case, digits and nothing else.
        /// </summary>
        static string NormalizeCode(string raw)
        {
            // Only the text after the last colon is kept: "room:AB12" gives "AB12".
            int colon = raw.LastIndexOf(':');
            if (colon >= 0)
            {
                raw = raw.Substring(colon + 1);
            }
            raw = raw.ToUpperInvariant();

            // The keyboard can be left in the Russian layout; a code typed
            // with Latin letters is not converted.
            bool hasLatin = false;
            foreach (char c in raw)
            {
                // One Latin letter anywhere turns off layout mapping for the whole string.
                hasLatin |= c >= 'A' && c <= 'Z';
            }

            StringBuilder code = new StringBuilder(raw.Length);
            foreach (char c in raw)
            {
                char upper = c;
                int ru = RussianLayout.IndexOf(c);
                // With no Latin letters, "фи1" becomes "AB1": Ф is at index 10 and И at 23, which
                // are A and B in LatinLayout.
                if (ru >= 0 && !hasLatin)
                {
                    upper = LatinLayout[ru];
                }
                // Everything else is dropped, including spaces, dashes and Cyrillic letters
                // missing from the table. All-junk input gives an empty string, which the caller
                // rejects.
                if ((upper >= 'A' && upper <= 'Z') || (upper >= '0' && upper <= '9'))
                {
                    code.Append(upper);
                }
            }
            return code.ToString();
        }

        /// <summary>
        /// Shared body for host and join: locks the menu, clears stale memberships, runs the
        /// action, then records the code and joins voice. On failure the menu is unlocked with the
        /// error; m_Busy is cleared either way.
        /// </summary>
        async Task Run(string status, Func<Task> action)
        {
            m_Busy = true;
            SetInteractable(false);
            SetStatus(status);
            try
            {
                await LeaveStaleSessions();
                await action();
                // Published before the menu hides so other code can read the code of the running
                // game.
                CurrentCode = m_Session.Code;
                if (VoiceChat.Instance != null)
                {
                    VoiceChat.Instance.Join(m_Session.Id);
                }
                // The menu reappears only through OnClientStopped.
                ShowMenu(false);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                SetStatus("Ошибка: " + e.Message);
                SetInteractable(true);
            }
            finally
            {
                m_Busy = false;
            }
        }

        // Cleanup that does not come back inside this must not keep the button spinning.

        /// <summary>
        /// Sessions left over from runs the client never quit cleanly. The service
        /// rejects a repeat connection from a membership nobody cleaned up.
        /// Bounded: a slow cleanup must not hold up the create or join.
        /// </summary>
        static async Task LeaveStaleSessions()
        {
            CancellationTokenSource late = new CancellationTokenSource();
            Task cleanup = LeaveStaleSessionsUnbounded(late.Token);
            // When the delay wins, cleanup keeps running in the background, its outcome is
            // ignored, and it removes no membership any more: the session entered next is listed
            // too.
            if (await Task.WhenAny(cleanup, Task.Delay(StaleCleanupTimeoutMs)) != cleanup)
            {
                late.Cancel();
                Debug.LogWarning("[Session] Leaving stale sessions took over " + StaleCleanupTimeoutMs + " ms, going on without it.");
            }
        }

        static bool IsAlreadyMember(Exception e)
        {
            // Walks the inner-exception chain because the refusal can arrive wrapped. Matching is
            // by message text alone.
            for (; e != null; e = e.InnerException)
            {
                if (e.Message != null && e.Message.Contains("already a member"))
                {
                    return true;
                }
            }
            return false;
        }

        static async Task LeaveStaleSessionsUnbounded(CancellationToken late)
        {
            // Copied first, since leaving may change the live Sessions collection while it is
            // being enumerated.
            foreach (ISession session in new List<ISession>(MultiplayerService.Instance.Sessions.Values))
            {
                try
                {
                    await session.LeaveAsync();
                    Debug.Log("[Session] Left the stale session " + session.Id + ".");
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[Session] Could not leave the stale session " + session.Id + ": " + e.Message);
                }
            }

            // Memberships the service still holds are removed from the Lobby under each session.
            string playerId = AuthenticationService.Instance.PlayerId;
            IList<string> lobbyIds;
            try
            {
                lobbyIds = await LobbyService.Instance.GetJoinedLobbiesAsync();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Session] Could not list joined sessions: " + e.Message);
                // A failed listing ends cleanup, and the create or join still goes ahead.
                return;
            }
            foreach (string lobbyId in lobbyIds)
            {
                if (late.IsCancellationRequested)
                {
                    return;
                }
                try
                {
                    await LobbyService.Instance.RemovePlayerAsync(lobbyId, playerId);
                    Debug.Log("[Session] Removed this player from the stale session " + lobbyId + ".");
                }
                catch (Exception e)
                {
                    // Not a member any more, or already gone - nothing to do about it.
                    Debug.LogWarning("[Session] Could not leave the stale session " + lobbyId + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// Leaves the session, then shuts down networking. A failed leave is logged and the
        /// shutdown still happens; the menu returns through OnClientStopped.
        /// </summary>
        public async void Leave()
        {
            ISession session = m_Session;
            try
            {
                if (session != null)
                {
                    await session.LeaveAsync();
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening)
            {
                NetworkManager.Singleton.Shutdown();
            }
        }

        /// <summary>
        /// The host may have quit while this client stayed connected. Back to the
        /// menu instead, where the code is put in the field again.
        /// </summary>
        public async void LeaveLostHost()
        {
            // Set before Shutdown so that OnClientStopped shows it instead of the default message.
            m_StopReason = "Связь с хостом потеряна. Нажмите «Войти», чтобы вернуться";
            ISession session = m_Session;
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening)
            {
                NetworkManager.Singleton.Shutdown();
            }
            // A host that is already gone cannot confirm a leave, so the connection is shut down first.
            try
            {
                if (session != null)
                {
                    await session.LeaveAsync();
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Runs for every stop, host or client, asked for or not. The code must be copied into the
        /// field before CurrentCode is cleared below.
        /// </summary>
        void OnClientStopped(bool wasHost)
        {
            if (VoiceChat.Instance != null)
            {
                VoiceChat.Instance.Leave();
            }
            // No server will come back for things placed: the next session
            // starts with them at home.
            WorldItem.ResetPlacedItems();
            // Back to the same menu: the code goes into the field again, ready to re-enter.
            if (!wasHost && !string.IsNullOrEmpty(CurrentCode))
            {
                m_CodeInput.value = CurrentCode;
            }
            m_Session = null;
            CurrentCode = null;
            // The save dies with the host: slots are read again for the next game.
            SaveSlots.End();
            ShowSlots();
            ShowMenu(true);
            SetInteractable(true);
            SetStatus(m_StopReason ?? "Отключено. Создайте игру или введите код");
            m_StopReason = null;
        }

        void Update()
        {
            // m_Clock is null when the document has no clock label. Nothing updates while the menu
            // is hidden.
            if (m_Clock == null || m_Menu.resolvedStyle.display == DisplayStyle.None)
            {
                return;
            }
            // The menu clock, updated only when the minute changes.
            string minute = DateTime.Now.ToString("HH:mm");
            if (minute == m_ClockMinute)
            {
                return;
            }
            m_ClockMinute = minute;
            m_Clock.text = minute;
        }

        void ShowMenu(bool visible)
        {
            m_Menu.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            if (!visible)
            {
                ShowControls(false);
            }
            // The menu camera and stage show with the menu, the HUD and crosshair without it.
            // Unset optional objects are skipped.
            menuCamera.SetActive(visible);
            if (menuStage != null)
            {
                menuStage.SetActive(visible);
            }
            if (hud != null)
            {
                hud.SetActive(!visible);
            }
            if (crosshair != null)
            {
                crosshair.SetActive(!visible);
            }
        }

        void ShowControls(bool visible)
        {
            m_ControlsWindow.EnableInClassList(HiddenWindow, !visible);
        }

        void ShowSlots()
        {
            for (int i = 0; i < SaveSlotCount; i++)
            {
                bool saved = SaveSlots.TryRead(i + 1, out SaveData data, out bool broken);
                m_SlotSaved[i] = saved;
                // A read that fails without being broken shows as empty.
                m_SlotInfo[i].EnableInClassList("slot__text--broken", broken);
                m_SlotInfo[i].text = saved
                    ? "Смена " + data.shift + " · " + data.money + " $ · " + data.SavedAt.ToString("dd.MM HH:mm")
                    : broken ? "Файл повреждён" : "Пусто";
            }
        }

        void SetInteractable(bool value)
        {
            for (int i = 0; i < SaveSlotCount; i++)
            {
                // Continue needs both an interactable menu and a readable save in that slot.
                m_ContinueButtons[i].SetEnabled(value && m_SlotSaved[i]);
                m_NewButtons[i].SetEnabled(value);
            }
            m_JoinButton.SetEnabled(value);
            m_CodeInput.SetEnabled(value);
        }

        void SetStatus(string message)
        {
            m_StatusText.text = message;
        }
    }
}
