using System;
using System.Collections.Generic;
using WeldeRia.Audio;
using WeldeRia.Player;
using WeldeRia.UI;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace WeldeRia.Digging
{
    /// <summary>
    /// Counts the shifts down. A shift ends when its time is over: every player still in the cave
    /// is sent back to base and the report shows how the shift went. If the quota was paid, the
    /// game is saved and the next shift is prepared.
    /// <para>
    /// A shift that ends before its quota is paid is the end of the game: the cave swallows
    /// every miner, and the game goes back to the last save.
    /// The last shift ends the same way with no quota at all: the cave shakes itself to pieces
    /// and buries every player once the earthquake is over.
    /// </para>
    /// <para>
    /// The timer and the shift number belong to the host; everyone else reads them.
    /// A new shift starts as soon as every player still in the game has pressed ready.
    /// </para>
    /// <para>
    /// From a set shift on the cave shakes all the time, every next shift a little harder.
    /// </para>
    /// </summary>
    public class ShiftManager : NetworkBehaviour
    {
        public enum Phase : byte
        {
            /// <summary>A shift is going.</summary>
            Work,

            /// <summary>The shift is over and the result is on screen.</summary>
            Report,

            /// <summary>The quota was not paid: the cave is taking everyone.</summary>
            Suction,

            /// <summary>
            /// The last shift is over: the earthquake is on screen while
            /// the cave shakes itself to pieces.
            /// </summary>
            Collapse,

            /// <summary>
            /// The new shift is ready: it starts once every player still in the game is ready.
            /// </summary>
            Ready
        }

        /// <summary>How the shift that just ended went; sent to everyone, built on the host.</summary>
        public struct Report
        {
            public int Shift;
            public int Earned;
            public int Quota;
            public int LateCount;

            /// <summary>Is this machine's player one of the late ones?</summary>
            public bool LocalLate;
            public int Balance;
            public float Length;
            public float[] Times;
            public int[] Totals;
            /// <summary>
            /// A quota of 0 is always met.
            /// </summary>
            public bool Met => Earned >= Quota;
        }

        public static ShiftManager Instance { get; private set; }

        public event System.Action<Report> ShiftEnded;

        [SerializeField] private MegaFurnace furnace;

        [Header("Shifts")]
        [Tooltip("Seconds a shift lasts.")]
        [SerializeField] private float shiftSeconds = 300f;

        [Tooltip("Money to earn in each shift, from the first one; later shifts take the last value.")]
        [SerializeField]
        private int[] quotas = { 40, 74, 114, 160, 214, 280, 360, 454, 560, 667 };

        [Tooltip("The last shift: when it ends the cave collapses.")]
        [SerializeField]
        private int lastShift = 7;

        [Tooltip("Seconds the report stays on screen between two shifts.")]
        [SerializeField] private float reportSeconds = 10f;

        [Tooltip("Seconds left in a shift at which every player is told it is about to end.")]
        [SerializeField] private int[] warnAtSeconds = { 30, 10 };

        [Header("The cave shakes")]
        [Tooltip("From this shift on the cave shakes all the time.")]
        [SerializeField]
        private int tremorFromShift = 6;

        [Tooltip("Camera shake of the tremor between its waves and at their peak.")]
        [SerializeField]
        private Vector2 tremorShake = new(0.4f, 0.8f);
        [Tooltip("How much stronger it shakes in every shift after the first shaking one.")]
        [SerializeField] private float tremorGrowth = 0.15f;

        [Tooltip("Waves of the tremor per second.")]
        [SerializeField] private float tremorRate = 0.35f;

        [Tooltip("Jolt of the head at the peak of a wave, degrees.")]
        [SerializeField] private float tremorKick = 2f;

        [Tooltip("Loose things (rock pieces, dropped items) rattle: m/s² at a full tremor.")]
        [SerializeField] private float rattle = 14f;

        [Header("Collapse")]
        [Tooltip("Seconds the earthquake lasts before the cave buries everyone.")]
        [SerializeField] private float quakeSeconds = 8f;

        [Tooltip("Degrees the field of view widens by the end of the earthquake.")]
        [SerializeField] private float quakeFov = 12f;

        [Header("Starting over")]
        [Tooltip("Seconds the game-over screen stays up once nobody is left in the game, before the game goes back to the last save.")]
        [SerializeField] private float restartSeconds = 8f;

        [Tooltip("Seconds into the furnace or the collapse after which the game goes back to the last save even if someone is still about.")]
        [SerializeField] private float endingTimeout = 45f;

        [Tooltip("Volume of the rumble at a full tremor.")]
        [SerializeField] private float rumbleVolume = 0.8f;

        [Header("Sounds")]
        [Tooltip("2D looping source with a low rumble; its volume follows the tremor.")]
        [SerializeField] private AudioSource rumbleAudio;

        [Tooltip("The cave starts to come down.")]
        [SerializeField]
        private SoundSet collapseSound = new();

        [Tooltip("A shift is over.")]
        [SerializeField]
        private SoundSet shiftEndSound = new();

        [Tooltip("A shift is about to end.")]
        [SerializeField]
        private SoundSet shiftWarningSound = new();

        [Tooltip("2D source for the one-off sounds.")]
        [SerializeField]
        private AudioSource eventAudio;

        private readonly NetworkVariable<int> m_Shift =
            new(1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        private readonly NetworkVariable<Phase> m_Phase = new(Phase.Work,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        private readonly NetworkVariable<double> m_PhaseStart = new(0,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        private readonly NetworkVariable<int> m_Earned = new(0, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

        private readonly NetworkList<ulong> m_Ready = new();

        private readonly NetworkVariable<double> m_RestartAt = new(0, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

        // When each sale of the shift came in, and the shift's total right after it.
        private readonly List<float> m_Times = new();
        private readonly List<int> m_Totals = new();

        // Money earned between two shifts; it counts for the next one.
        int m_CarriedOver;

        // The wave of the tremor in the last frame, to catch its peaks.
        float m_LastWave;

        /// <summary>Seconds since the phase began.</summary>
        public float PhaseTime
        {
            get
            {
                if (!IsSpawned) return 0f;
                // Read on the server's clock, so every machine gets the same value. It is never
                // negative.
                return Mathf.Max(0f, (float)(NetworkManager.ServerTime.Time - m_PhaseStart.Value));
            }
        }

        /// <summary>The shift's current number (1, 2, 3…).</summary>
        public int Shift => m_Shift.Value;

        /// <summary>The very last shift: when it ends the cave collapses and buries everyone.</summary>
        public int LastShift => lastShift;
        public Phase Current => m_Phase.Value;

        /// <summary>Length of a shift, seconds.</summary>
        public float ShiftSeconds => shiftSeconds;

        /// <summary>Money earned in the shift underway.</summary>
        public int Earned => m_Earned.Value;

        /// <summary>Money to earn in this shift.</summary>
        public int Quota => QuotaOf(m_Shift.Value);

        /// <summary>Has the quota been reached?</summary>
        public bool QuotaMet => Earned >= Quota;

        /// <summary>Time left of the shift underway; zero while the report is on screen.</summary>
        public float SecondsLeft
        {
            get
            {
                if (!IsSpawned) return 0f;
                if (m_Phase.Value == Phase.Work)
                    return Mathf.Max(0f, shiftSeconds - PhaseTime);
                // Ready shows the full length of the coming shift; the other phases show 0.
                return m_Phase.Value == Phase.Ready ? shiftSeconds : 0f;
            }
        }

        /// <summary>Is the report on screen right now (the shift just ended)?</summary>
        public bool InReport => IsSpawned && m_Phase.Value == Phase.Report;

        public bool InReady => IsSpawned && m_Phase.Value == Phase.Ready;

        /// <summary>Are the players held between two shifts (the report or waiting for the next one)?</summary>
        public bool HoldsPlayers => InReport || InReady;

        /// <summary>Has this player pressed ready already?</summary>
        public bool IsReady(ulong clientId) => IsSpawned && m_Ready.Contains(clientId);

        /// <summary>Seconds the report stays on screen; zero outside it.</summary>
        public float ReportSecondsLeft
        {
            get
            {
                if (!InReport) return 0f;
                return Mathf.Max(0f, reportSeconds - PhaseTime);
            }
        }

        /// <summary>Tells the server whether this player is ready for the next shift; meant for<br />
        /// the controller's own use.</summary>
        public void SetReady(bool ready)
        {
            // This only filters on the caller's side; the server checks the phase again.
            if (InReady) SetReadyRpc(ready);
        }

        /// <summary>
        /// Seconds until the game goes back to the last save;
        /// -1 until that moment is set.
        /// </summary>
        public float RestartSecondsLeft
        {
            get
            {
                if (!IsSpawned || m_RestartAt.Value <= 0) return -1f;
                // -1 means no restart is set. The value reaches 0 when the restart is due.
                return Mathf.Max(0f, (float)(m_RestartAt.Value - NetworkManager.ServerTime.Time));
            }
        }

        /// <summary>Is the quota unpaid and the cave sucking people up right now?</summary>
        public bool IsSucking => IsSpawned && m_Phase.Value == Phase.Suction;
        public bool IsCollapsing => IsSpawned && m_Phase.Value == Phase.Collapse;

        /// <summary>Has the earthquake finished and the cave buried everyone?</summary>
        public bool Buries => IsCollapsing && PhaseTime >= quakeSeconds;

        /// <summary>How hard the cave shakes right now, 0..1.</summary>
        public float Tremor
        {
            get
            {
                if (!IsSpawned) return 0f;
                // Collapse shakes at full strength, whatever the shift.
                if (m_Phase.Value == Phase.Collapse) return 1f;
                if (m_Phase.Value != Phase.Work || m_Shift.Value < tremorFromShift) return 0f;
                // The tremor grows linearly per shift past tremorFromShift. At shift 7 with 6 and
                // 0.15 the growth is 1.15, so a wave peak gives 0.8 × 1.15 = 0.92. The result is
                // clamped to 1.
                var growth = 1f + tremorGrowth * (m_Shift.Value - tremorFromShift);
                return Mathf.Clamp01(Mathf.Lerp(tremorShake.x, tremorShake.y, Wave) * growth);
            }
        }

        // The same for every machine: it follows the server's clock.
        float Wave => Mathf.Clamp01(
            Mathf.PerlinNoise((float)(NetworkManager.ServerTime.Time * tremorRate), 7.3f) * 1.6f - 0.3f);

        int QuotaOf(int shift)
        {
            if (quotas == null || quotas.Length == 0) return 0;
            // Shifts below 1 take the first quota and shifts past the end take the last. With ten
            // entries, shift 12 reads quotas[9] = 667. A null or empty array gives 0, which every
            // shift meets.
            return quotas[Mathf.Clamp(shift - 1, 0, quotas.Length - 1)];
        }

        public override void OnNetworkSpawn()
        {
            if (IsServer)
            {
                m_CarriedOver = 0;
                m_RestartAt.Value = 0;

                var data = SaveSlots.Loading;
                // A loaded shift is clamped to 1..lastShift; without a save the game starts at
                // shift 1. Either way it waits in Ready.
                PrepareShift(data != null ? Mathf.Clamp(data.shift, 1, lastShift) : 1);
            }

            Instance = this;
            if (rumbleAudio != null)
            {
                rumbleAudio.volume = 0;
                rumbleAudio.Play();
            }
        }

        public override void OnNetworkDespawn()
        {
            if (Instance == this) Instance = null;

            // The list is the server's to write.
            if (IsServer) m_Ready.Clear();

            if (rumbleAudio != null) rumbleAudio.Stop();
        }

        /// <summary>Resets the counters and gets a new shift ready for its players.</summary>
        void PrepareShift(int shift)
        {
            m_Times.Clear();
            m_Totals.Clear();
            m_Shift.Value = shift;
            m_Earned.Value = 0;
            m_Ready.Clear();
            // The ready list is emptied here, so nobody carries a ready mark into a new shift.
            Enter(Phase.Ready);
        }

        /// <summary>Starts the shift for everyone.</summary>
        void StartShift()
        {
            m_Ready.Clear();
            // This must come before the Earn call below. In the Ready phase, Earn would put the
            // carried money straight back into m_CarriedOver instead of into m_Earned.
            Enter(Phase.Work);

            // Money earned after the last shift ended counts for this one.
            if (m_CarriedOver <= 0) return;
            var carried = m_CarriedOver;
            // Cleared before Earn so the sum is counted once. It enters the shift as a sale at
            // about 0 s.
            m_CarriedOver = 0;
            Earn(carried);
        }

        void Enter(Phase phase)
        {
            m_PhaseStart.Value = NetworkManager.ServerTime.Time;
            m_Phase.Value = phase;
        }

        /// <summary>Adds money earned in this shift; between two shifts it is kept for the next one.</summary>
        public void Earn(int money)
        {
            // Zero or negative amounts are ignored, so the totals only rise. Money that comes in
            // during Suction or Collapse matches no case and is dropped.
            if (money <= 0) return;
            switch (m_Phase.Value)
            {
                case Phase.Work:
                    m_Earned.Value += money;
                    // m_Times and m_Totals stay the same length and pair by index. Sales of 5 at
                    // 12 s and 8 at 40 s give Times {12, 40} and Totals {5, 13}.
                    m_Times.Add(PhaseTime);
                    m_Totals.Add(m_Earned.Value);
                    break;
                case Phase.Report:
                case Phase.Ready:
                    m_CarriedOver += money;
                    break;
            }
        }

        void Update()
        {
            if (!IsSpawned) return;

            if (IsServer)
            {
                SaveSlots.ApplyWorld();
                SaveSlots.MarkStart(m_Shift.Value);
                Advance();
            }

            WarnOfEnd();
            UpdateEffects();
        }

        int m_LastSecondsLeft = -1;

        void WarnOfEnd()
        {
            if (m_Phase.Value != Phase.Work)
            {
                // Reset outside Work, so the first frame of the next shift is never compared with
                // a count from the previous one.
                m_LastSecondsLeft = -1;
                return;
            }

            // Seconds are rounded up, so 10.2 s left reads 11. The mark 10 fires on the frame the
            // count drops from 11 to 10.
            var left = Mathf.CeilToInt(SecondsLeft);
            var prev = m_LastSecondsLeft;
            m_LastSecondsLeft = left;

            // The shift's first frame is not a countdown passing a mark.
            if (prev < 0 || warnAtSeconds == null) return;
            foreach (var second in warnAtSeconds)
            {
                // Only one warning per frame. If a hitch skips past several marks, the first
                // matching one in warnAtSeconds is announced.
                if (prev > second && left <= second)
                {
                    Warn(second);
                    break;
                }
            }
        }

        void Warn(int seconds)
        {
            var player = CoopPlayer.Local;
            if (player == null || player.IsSwallowed) return;
            shiftWarningSound.Play(eventAudio);
            var text = m_Shift.Value >= lastShift
                ? "До обрушения шахты " + seconds + " с: бегите к вентиляции!"
                : "До конца смены " + seconds + " с" +
                  (DigCube.Instance != null && DigCube.Instance.WorldBounds.Contains(player.transform.position + Vector3.up)
                      ? ": возвращайтесь на базу"
                      : "");
            WeldeRia.UI.HudNotice.Show(text);
        }

        void Advance()
        {
            switch (m_Phase.Value)
            {
                case Phase.Work:
                    if (PhaseTime >= shiftSeconds)
                    {
                        // The last shift has no quota to speak of: it always ends with the earthquake.
                        if (m_Shift.Value >= lastShift)
                        {
                            Enter(Phase.Collapse);
                            CollapseRpc();
                            break;
                        }

                        EndShift();
                    }

                    break;
                case Phase.Report:
                    if (PhaseTime >= reportSeconds)
                    {
                        if (QuotaMet)
                            PrepareShift(m_Shift.Value + 1);
                        else
                            Enter(Phase.Suction);
                    }

                    break;
                case Phase.Suction:
                case Phase.Collapse:
                    WaitToStartOver();
                    break;
                case Phase.Ready:
                    if (EveryoneReady())
                        StartShift();
                    break;
            }
        }

        // Every player still in the game has pressed ready for the next shift.
        // A swallowed player counts for nothing.
        bool EveryoneReady()
        {
            // Walked backwards so RemoveAt does not skip entries. Players who left or were
            // swallowed lose their ready mark.
            for (var i = m_Ready.Count - 1; i >= 0; i--)
                if (!InGame(m_Ready[i]))
                    m_Ready.RemoveAt(i);

            var needed = 0;
            foreach (var player in CoopPlayer.All)
            {
                if (!player.IsSpawned || player.IsSwallowed) continue;

                if (!m_Ready.Contains(player.OwnerClientId)) return false;
                needed++;
            }

            // With no active player at all, the next shift never starts.
            return needed > 0;
        }

        // Whether the player still counts among those waiting.
        static bool InGame(ulong clientId)
        {
            foreach (var player in CoopPlayer.All)
                if (player.IsSpawned && !player.IsSwallowed && player.OwnerClientId == clientId)
                    return true;
            return false;
        }

        [Rpc(SendTo.Server)]
        void SetReadyRpc(bool ready, RpcParams rpcParams = default)
        {
            // Once the shift has started the switch is no one's business anymore.
            if (m_Phase.Value != Phase.Ready) return;
            var sender = rpcParams.Receive.SenderClientId;
            var index = m_Ready.IndexOf(sender);
            // Only players still in the game can be added, and a sender is never listed twice.
            if (ready && index < 0 && InGame(sender))
                m_Ready.Add(sender);
            else if (!ready && index >= 0)
                m_Ready.RemoveAt(index);
        }

        void WaitToStartOver()
        {
            // One pause for everyone to see how it ended before the game goes back to
            // the last save.
            if (m_RestartAt.Value > 0)
            {
                if (NetworkManager.ServerTime.Time >= m_RestartAt.Value) StartOver();
                return;
            }

            var inside = 0;
            var active = 0;
            var escaped = 0;
            foreach (var player in CoopPlayer.All)
            {
                if (!player.IsSpawned) continue;
                inside++;

                if (!player.IsSwallowed)
                {
                    active++;
                }
                else if (player.IsEscaped)
                {
                    escaped++;
                }
            }

            if (inside == 0 || escaped == inside) return;

            // Someone is still about inside: don't let that hold the game back forever.
            if (active > 0 && PhaseTime < endingTimeout) return;

            m_RestartAt.Value = NetworkManager.ServerTime.Time + restartSeconds;
        }

        void StartOver()
        {
            // Cleared before BeginRestart. If that call fails, the phase stays Suction or
            // Collapse, and WaitToStartOver schedules another attempt restartSeconds later.
            m_RestartAt.Value = 0;

            SaveData data;
            if (!SaveSlots.BeginRestart(out data)) return;

            CoopPlayer.RespawnAll();
            if (DigCube.Instance != null) DigCube.Instance.Load(data);
            if (furnace != null) furnace.Load(data);
            if (QuestBoard.Instance != null) QuestBoard.Instance.Load(data);

            foreach (var terminal in FindObjectsByType<ShopTerminal>(FindObjectsSortMode.None))
                if (terminal.IsSpawned)
                    terminal.ClearOrders();

            // Money from the failed run does not carry into the restarted shift.
            m_CarriedOver = 0;
            // The same clamp as on spawn, so a restart never lands past the last shift.
            var shift = Mathf.Clamp(data.shift, 1, lastShift);
            PrepareShift(shift);
            StartedOverRpc(shift);
        }

        [Rpc(SendTo.Everyone)]
        void StartedOverRpc(int shift)
        {
            WeldeRia.UI.HudNotice.Show("Загружено последнее сохранение: смена " + shift + " заново");
        }

        void EndShift()
        {
            // Everyone still in the cave when the time is over is late: they are carried back to base.
            var late = new List<ulong>();
            var cube = DigCube.Instance;
            foreach (var player in CoopPlayer.All)
            {
                // Without a DigCube nobody is late. The test point is one unit above the player's
                // position.
                if (!player.IsSpawned || player.IsSwallowed || cube == null) continue;
                if (cube.WorldBounds.Contains(player.transform.position + Vector3.up))
                {
                    late.Add(player.OwnerClientId);
                    player.ReturnToBaseRpc();
                }
            }

            if (QuestBoard.Instance != null) QuestBoard.Instance.ShiftClosed(m_Earned.Value, Quota);

            // A save is only attempted when the quota is met. It stores the next shift's number,
            // so a load resumes there.
            var saved = QuotaMet && SaveSlots.Save(m_Shift.Value + 1);
            Enter(Phase.Report);
            // ToArray sends copies, so PrepareShift clearing the lists later leaves the report
            // untouched. Without a furnace the balance is 0.
            ReportRpc(m_Shift.Value, m_Earned.Value, furnace != null ? furnace.Money : 0, late.ToArray(),
                m_Times.ToArray(), m_Totals.ToArray(), saved);
        }

        [Rpc(SendTo.Everyone)]
        void ReportRpc(int shift, int earned, int balance, ulong[] late, float[] times, int[] totals, bool saved)
        {
            shiftEndSound.Play(eventAudio);
            if (saved) WeldeRia.UI.HudNotice.Show("Игра сохранена: следующая смена " + (shift + 1));

            ShiftEnded?.Invoke(new Report
            {
                Shift = shift,
                Earned = earned,
                Quota = QuotaOf(shift),
                LateCount = late.Length,
                LocalLate = Array.IndexOf(late, NetworkManager.LocalClientId) >= 0,
                Balance = balance,
                Length = shiftSeconds,
                Times = times,
                Totals = totals
            });
        }

        [Rpc(SendTo.Everyone)]
        void CollapseRpc()
        {
            collapseSound.Play(eventAudio);
        }

        void UpdateEffects()
        {
            var tremor = Tremor;
            if (rumbleAudio != null)
                rumbleAudio.volume = Mathf.MoveTowards(rumbleAudio.volume, rumbleVolume * tremor, Time.deltaTime);

            var wave = tremor > 0f ? Wave : 0f;
            // Only an upward crossing of 0.7 counts as a peak. m_LastWave is updated before the
            // early return below, so an old value cannot fire a late jolt.
            var peak = wave > 0.7f && m_LastWave <= 0.7f;
            m_LastWave = wave;

            var view = CameraJuice.Local;
            var player = CoopPlayer.Local;
            // A swallowed player still hears the rumble set above but gets no camera effects.
            if (view == null || player == null || player.IsSwallowed || tremor <= 0f) return;

            view.Sustain(tremor);
            if (IsCollapsing)
            {
                // The 0.1 floor avoids dividing by zero. Four seconds into an 8 s quake, progress
                // is 0.5: the FOV widens 6 degrees and the lean swings up to 3.
                var progress = Mathf.Clamp01(PhaseTime / Mathf.Max(0.1f, quakeSeconds));
                view.WidenFov(quakeFov * progress);
                view.Lean(Mathf.Sin(Time.time * 2.3f) * 6f * progress);
                // About three double-strength jolts per second on average, independent of the
                // frame rate.
                if (UnityEngine.Random.value < Time.deltaTime * 3f) Jolt(view, tremorKick * 2f);
            }
            else if (peak)
            {
                Jolt(view, tremorKick);
            }
        }

        static void Jolt(CameraJuice view, float degrees)
        {
            view.Kick(new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-0.6f, 0.6f),
                UnityEngine.Random.Range(-1f, 1f)) * degrees);
        }

        /// <summary>Shakes a loose body along with the tremor.</summary>
        public void Rattle(Rigidbody body)
        {
            var tremor = Tremor;
            // Acceleration mode ignores mass, so rattle is m/s² at tremor 1. A tremor of 0.5
            // pushes up to 7 m/s² in a random direction.
            if (tremor <= 0f || body.isKinematic) return;
            body.AddForce(UnityEngine.Random.insideUnitSphere * (rattle * tremor), ForceMode.Acceleration);
        }
    }
}
