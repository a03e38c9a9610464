/*
 * Shows the pre-shift lobby while the ShiftManager is in its ready phase and the local player is
 * spawned and not swallowed. Update checks those conditions every frame, opens or closes the panel
 * through Show, and then refreshes the title, quota, length, balance and the player rows from
 * ShiftManager and MegaFurnace. The Enter key and the button both flip the local player's ready
 * flag through ShiftManager.SetReady. IsOpen is static, so other code can query it, and Show also
 * moves cursor locking between this screen and gameplay, stepping aside while the PauseMenu is
 * open.
 */
using System.Collections.Generic;
using WeldeRia.Digging;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace WeldeRia.UI
{
    /// <summary>
    /// Screen the crew gathers on at the surface before a shift: who is ready, the day's quota and
    /// length, the company balance. Each miner marks himself ready with Enter; the shift starts on
    /// its own once everyone is. Built in UI Toolkit.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class ReadyMenu : MonoBehaviour
    {
        private const string HiddenClass = "shift-ready--hidden";
        private const string LineHiddenClass = "shift-ready__line--hidden";
        private const string PlayerHiddenClass = "shift-ready__player--hidden";
        private const string PlayerReadyClass = "shift-ready__player--ready";

        private const string ReadyText = "Готов (Enter)";
        private const string NotReadyText = "Не готов (Enter)";

        private VisualElement m_Panel;
        private Label m_Title;
        private Label m_Quota;
        private Label m_Length;
        private Label m_Balance;
        private Label m_Warning;
        private Label m_Status;
        private Button m_Button;

        private VisualElement[] m_Rows;
        private Label[] m_Names;
        private Label[] m_States;
        private readonly List<CoopPlayer> m_Players = new List<CoopPlayer>();

        /// <summary>True while the screen is open.</summary>
        public static bool IsOpen { get; private set; }

        private void OnEnable()
        {
            VisualElement root = GetComponent<UIDocument>().rootVisualElement;

            m_Panel = root.Q("ready");
            m_Title = root.Q<Label>("readyTitle");
            m_Quota = root.Q<Label>("readyQuota");
            m_Length = root.Q<Label>("readyLength");
            m_Balance = root.Q<Label>("readyBalance");
            m_Warning = root.Q<Label>("readyWarning");
            m_Status = root.Q<Label>("readyStatus");
            m_Button = root.Q<Button>("readyButton");

            m_Button.clicked += Toggle;

            // Each row's name and state labels are cached once here, so the number of rows in the
            // document caps how many players are listed.
            m_Rows = m_Panel.Query(className: "shift-ready__player").ToList().ToArray();
            m_Names = new Label[m_Rows.Length];
            m_States = new Label[m_Rows.Length];

            for (int i = 0; i < m_Rows.Length; i++)
            {
                m_Names[i] = m_Rows[i].Q<Label>(className: "shift-ready__name");
                m_States[i] = m_Rows[i].Q<Label>(className: "shift-ready__state");
            }

            // The screen starts hidden with IsOpen false, so the first Update that finds the ready
            // phase goes through Show and unlocks the cursor.
            IsOpen = false;
            m_Panel.AddToClassList(HiddenClass);
        }

        private void OnDisable()
        {
            if (m_Button != null)
            {
                m_Button.clicked -= Toggle;
            }

            IsOpen = false;
        }

        private void Update()
        {
            ShiftManager shifts = ShiftManager.Instance;
            CoopPlayer player = CoopPlayer.Local;
            bool open = shifts != null && shifts.InReady && player != null && player.IsSpawned && !player.IsSwallowed;

            if (open != IsOpen)
            {
                Show(open);
            }

            if (!open)
            {
                return;
            }

            // Gameplay code may lock the cursor again while the screen is open, so it is released
            // each frame, except while the pause menu is in charge of the cursor.
            if (!PauseMenu.IsOpen && Cursor.lockState != CursorLockMode.None)
            {
                CoopPlayer.LockCursor(false);
            }

            bool ready = shifts.IsReady(player.OwnerClientId);
            Keyboard keyboard = Keyboard.current;

            if (!PauseMenu.IsOpen && keyboard != null
                && (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame))
            {
                shifts.SetReady(!ready);
            }

            int shift = shifts.Shift;
            m_Title.text = $"Перед сменой {shift} из {shifts.LastShift}";
            m_Quota.text = $"Квота смены: {shifts.Quota} $";

            int seconds = Mathf.RoundToInt(shifts.ShiftSeconds);
            // For example, 125.4 seconds rounds to 125 and shows as 2:05.
            m_Length.text = $"Длительность смены: {seconds / 60}:{seconds % 60:00}";

            MegaFurnace furnace = MegaFurnace.Instance;
            m_Balance.text = $"Общий счёт: {(furnace != null ? furnace.Money : 0)} $";

            // The warning line is hidden until the upcoming shift is the last one.
            m_Warning.EnableInClassList(LineHiddenClass, shift < shifts.LastShift);
            m_Button.text = ready ? NotReadyText : ReadyText;

            ShowPlayers(shifts);
        }

        private void ShowPlayers(ShiftManager shifts)
        {
            m_Players.Clear();

            foreach (CoopPlayer candidate in CoopPlayer.All)
            {
                if (candidate.IsSpawned && !candidate.IsSwallowed)
                {
                    m_Players.Add(candidate);
                }
            }

            // Sorting by client id keeps each miner on the same row from frame to frame.
            m_Players.Sort((a, b) => a.OwnerClientId.CompareTo(b.OwnerClientId));

            int readyCount = 0;

            for (int i = 0; i < m_Rows.Length; i++)
            {
                bool shown = i < m_Players.Count;
                m_Rows[i].EnableInClassList(PlayerHiddenClass, !shown);

                if (shown)
                {
                    CoopPlayer candidate = m_Players[i];
                    bool ready = shifts.IsReady(candidate.OwnerClientId);

                    if (ready)
                    {
                        readyCount++;
                    }

                    string name = candidate.Nickname;

                    if (string.IsNullOrEmpty(name))
                    {
                        // Client id 0 shows as miner 1, id 1 as miner 2, and so on.
                        name = $"Шахтёр {candidate.OwnerClientId + 1}";
                    }

                    if (candidate == CoopPlayer.Local)
                    {
                        name += " (вы)";
                    }

                    m_Names[i].text = name;
                    m_States[i].text = ready ? "готов" : "не готов";
                    m_Rows[i].EnableInClassList(PlayerReadyClass, ready);
                }
            }

            // Players without a row are still counted, so the status line's totals cover everyone
            // even when the list is cut off.
            for (int i = m_Rows.Length; i < m_Players.Count; i++)
            {
                if (shifts.IsReady(m_Players[i].OwnerClientId))
                {
                    readyCount++;
                }
            }

            m_Status.text = $"Готовы {readyCount} из {m_Players.Count}. Смена начнётся, когда будут готовы все.";
        }

        private void Toggle()
        {
            ShiftManager shifts = ShiftManager.Instance;
            CoopPlayer player = CoopPlayer.Local;

            // Without a manager or a local player the click does nothing.
            if (shifts == null || player == null)
            {
                return;
            }

            shifts.SetReady(!shifts.IsReady(player.OwnerClientId));
        }

        private void Show(bool open)
        {
            IsOpen = open;
            m_Panel.EnableInClassList(HiddenClass, !open);

            if (open)
            {
                CoopPlayer.LockCursor(false);
            }
            else
            {
                CoopPlayer player = CoopPlayer.Local;

                // When the screen closes, the cursor is locked again only if play resumes: the
                // player must exist and not be swallowed, and the pause menu must not be open.
                if (player != null && !player.IsSwallowed && !PauseMenu.IsOpen)
                {
                    CoopPlayer.LockCursor(true);
                }
            }
        }
    }
}
