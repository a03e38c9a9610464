using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using WeldeRia.Digging;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Vivox;

namespace WeldeRia.Audio
{
    // Drives the voice chat. It logs in and joins the session's channel after
    // the player enters the game. It sends the microphone while the player
    // wants to talk and puts every player's voice onto their body. It also
    // applies the microphone volume, noise suppression and chosen device from
    // the settings.
    public class VoiceChat : MonoBehaviour
    {
        const string SystemDevice = "Default System Device";
        const string CommunicationDevice = "Default Communication Device";
        const string NoDevice = "No Device";
        const string WaitingStatus = "Голосовой чат включится после входа в игру";

        [Tooltip("Held to talk when the voice mode is push-to-talk.")]
        [SerializeField] Key pushToTalkKey = Key.V;

        [Header("Updates")]
        [Tooltip("Seconds between attempts to match voices with players' bodies.")]
        [SerializeField] float bindInterval = 0.5f;
        [Tooltip("Seconds to wait for the channel to answer before giving up.")]
        [SerializeField] float joinTimeout = 20f;

        [Header("Reconnection")]
        [Tooltip("Seconds before the first attempt to get back into a dropped channel; each failure doubles it.")]
        [SerializeField] float retryDelay = 2f;
        [Tooltip("Longest wait between attempts to get back into the channel, in seconds.")]
        [SerializeField] float maxRetryDelay = 30f;
        [Tooltip("Failed attempts in a row after which the voice chat is started afresh.")]
        [SerializeField] int restartAfterFailures = 2;
        [Tooltip("Seconds to wait for a dead channel to be left before starting the voice chat afresh.")]
        [SerializeField] float leaveTimeout = 5f;
        [Tooltip("Seconds the player may stay out of the channel's audio before the channel counts as dropped.")]
        [SerializeField] float deadAudioTimeout = 8f;
        [Tooltip("Seconds to let Vivox restore a lost connection itself before rejoining anyway.")]
        [SerializeField] float recoveryTimeout = 45f;

        [Header("Microphone")]
        [Tooltip("What the microphone slider at its top adds, in the voice chat's volume units (about dB).")]
        [SerializeField] float maxMicrophoneBoost = 15f;

        public static VoiceChat Instance { get; private set; }

        public event Action Changed;

        public IReadOnlyList<string> InputDevices => m_InputDevices;
        public string PushToTalkKeyName => pushToTalkKey.ToString();
        public string Status { get; private set; } = WaitingStatus;

        // True while the player's voice is actually being sent.
        public bool IsTransmitting => m_Joined && m_Transmitting == true;

        // The microphone test: while on, the joined channel's transmission is
        // left alone and the player is sent into Vivox's echo channel, which
        // plays back whatever is said into it, while the level below follows
        // the player's voice.
        public bool IsTestingMicrophone => m_WantTest;
        public float MicrophoneLevel { get; private set; }

        readonly List<string> m_InputDevices = new List<string>();

        string m_Channel;
        bool m_Subscribed;
        int m_JoinAttempt;
        bool m_Joined;
        float m_NextBind;
        bool m_Connecting;

        // Restoring the voice channel after it dropped: how often it has
        // failed in a row, when the next attempt may run, whether Vivox is
        // restoring its own connection, and whether the channel is known
        // to have died.
        int m_Failures;
        float m_RetryAt;
        bool m_Recovering;
        float m_RecoveringSince;
        bool m_ChannelDead;
        bool m_SeenInAudio;
        float m_NextHealthCheck;

        bool m_WantTransmit;
        bool? m_Transmitting;
        bool m_ApplyingTransmission;
        float m_RetryTransmissionAt;
        bool m_Focused = true;

        string m_EchoChannel;
        bool m_WantTest;
        bool m_Testing;
        bool m_ApplyingTest;
        float m_OutOfAudioSince = -1f;

        void Awake()
        {
            // The last VoiceChat to wake becomes Instance; OnDestroy clears it only if it still
            // points here.
            Instance = this;
        }

        void OnEnable()
        {
            GameAudioSettings.Changed += OnSettingsChanged;
        }

        void OnDisable()
        {
            GameAudioSettings.Changed -= OnSettingsChanged;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // Vivox events are hooked only by the first EnsureLoggedIn, so before that there is
            // nothing to unhook.
            if (!m_Subscribed) return;

            var vivox = VivoxService.Instance;
            vivox.ChannelJoined -= OnChannelJoined;
            vivox.ChannelLeft -= OnChannelLeft;
            vivox.ParticipantRemovedFromChannel -= OnParticipantRemoved;
            vivox.AvailableInputDevicesChanged -= OnDevicesChanged;
            vivox.LoggedOut -= OnLoggedOut;
            vivox.ConnectionRecovering -= OnConnectionRecovering;
            vivox.ConnectionRecovered -= OnConnectionRecovered;
            vivox.ConnectionFailedToRecover -= OnConnectionFailedToRecover;
        }

        void OnApplicationFocus(bool focused)
        {
            // Push-to-talk reads this, so a key held while another window has focus sends nothing.
            m_Focused = focused;
        }

        // ---------------------------------------------------------------------
        // Joining the session's channel, for audio only.
        // ---------------------------------------------------------------------
        // A dropped channel is rejoined on its own until Leave is called.
        public void Join(string sessionId)
        {
            m_Channel = ChannelName(sessionId);
            // A new session starts from the first backoff step and a plain join, not a
            // leave-and-rejoin.
            m_Failures = 0;
            m_ChannelDead = false;
            Connect();
        }

        async void Connect()
        {
            // Every Connect and Leave bumps m_JoinAttempt, so after each await an older attempt
            // sees the mismatch and returns without touching state.
            int attempt = ++m_JoinAttempt;
            var channel = m_Channel;

            m_Connecting = true;
            m_Joined = false;
            // Null differs from both true and false, so Update sends the transmission mode again
            // once joined.
            m_Transmitting = null;

            try
            {
                SetStatus(m_Failures == 0 && !m_ChannelDead
                    ? "Подключение голосового чата..."
                    : "Переподключение голосового чата...");

                // Past a few failed attempts the chat is started afresh
                // instead of being rejoined.
                if (m_Failures >= restartAfterFailures) RestartVivox();

                await EnsureLoggedIn();
                if (attempt != m_JoinAttempt) return;

                var vivox = VivoxService.Instance;

                // A listed channel that is not marked dead is kept as is; a missing or dead one is
                // left and joined afresh.
                if (m_ChannelDead || !vivox.ActiveChannels.ContainsKey(channel))
                {
                    // Read before the leave, because a successful leave takes the channel out of
                    // ActiveChannels.
                    bool stuck = vivox.ActiveChannels.ContainsKey(channel);

                    // A dead channel is left first; when a channel that is
                    // still listed cannot be left, Vivox is restarted.
                    bool left = await TryLeave(channel);
                    if (attempt != m_JoinAttempt) return;

                    if (stuck && !left)
                    {
                        RestartVivox();
                        await EnsureLoggedIn();
                        if (attempt != m_JoinAttempt) return;
                    }

                    m_ChannelDead = false;

                    Task join = vivox.JoinGroupChannelAsync(channel, ChatCapability.AudioOnly);
                    // Unscaled time keeps the timeout running while the game's time scale is zero.
                    float joinDeadline = Time.unscaledTime + joinTimeout;
                    while (!join.IsCompleted && Time.unscaledTime < joinDeadline)
                        await Awaitable.NextFrameAsync();

                    if (attempt != m_JoinAttempt)
                    {
                        // Left or moved on while the join ran: once it lands, a channel no longer
                        // wanted is left again, so the player does not stay in it.
                        await join;
                        if (m_Channel != channel) await TryLeave(channel);
                        return;
                    }
                    // The join task is given up on here, not cancelled.
                    if (!join.IsCompleted) throw new TimeoutException(
                        $"канал не ответил за {joinTimeout:0} с");

                    // Awaiting the finished task rethrows its exception into the catch below.
                    await join;
                    if (attempt != m_JoinAttempt) return;
                }

                // Also covers the path that skipped the join, where the channel may have closed
                // during login.
                if (!vivox.ActiveChannels.ContainsKey(channel))
                    throw new InvalidOperationException("канал закрылся сразу после входа");

                m_Connecting = false;
                m_Failures = 0;

                // OnChannelJoined may already have run for this join.
                if (!m_Joined) OnChannelJoined(channel);
            }
            catch (Exception e)
            {
                // A superseded attempt fails silently, so it neither logs nor schedules a second
                // retry.
                if (attempt != m_JoinAttempt) return;
                Debug.LogWarning("Voice chat could not join its channel: " + e);

                m_Connecting = false;
                m_Joined = false;
                m_Transmitting = null;
                UnbindAll();
                RetryLater("Голосовой чат недоступен: " + e.Message);
            }
        }

        // Leaves a channel, giving up after leaveTimeout. Returns whether the
        // leave completed.
        async Task<bool> TryLeave(string channel)
        {
            try
            {
                var leave = VivoxService.Instance.LeaveChannelAsync(channel);

                float deadline = Time.unscaledTime + leaveTimeout;
                while (!leave.IsCompleted && Time.unscaledTime < deadline)
                    await Awaitable.NextFrameAsync();

                // An unfinished leave counts as failed; the task is not cancelled.
                if (!leave.IsCompleted) return false;

                await leave;
                return true;
            }
            catch (Exception) { return false; }
        }

        // Starts the voice chat afresh: Vivox is uninitialised, and
        // EnsureLoggedIn initialises it and logs in again.
        void RestartVivox()
        {
            Debug.LogWarning("Restarting Vivox to get the voice chat back.");

            UnbindAll();
            // The echo channel goes down with Vivox, so the test ends too.
            StopTestAfterDrop();

            // Nothing of this connection survives the restart.
            m_Recovering = false;
            m_ChannelDead = false;

            VivoxService.Instance.Uninitialize();
        }

        // The channel went away; the retry in Update joins it again.
        void LoseChannel(string reason)
        {
            m_Joined = false;
            m_Transmitting = null;
            UnbindAll();

            // With no channel the player left on purpose; while Connect runs, its own catch
            // schedules the retry, so none is added here.
            if (m_Channel == null || m_Connecting) return;
            Debug.LogWarning($"Voice channel {m_Channel} was lost ({reason}); joining it again.");
            RetryLater(reason);
        }

        void RetryLater(string reason)
        {
            // The delay doubles per failure from retryDelay, capped by maxRetryDelay. With 2 and
            // 30, failures 0 to 3 wait 2, 4, 8 and 16 s, then every later one waits 30 s. The
            // exponent stops at 6.
            float delay = Mathf.Min(retryDelay * Mathf.Pow(2f, Mathf.Min(m_Failures, 6)), maxRetryDelay);
            // Counted after the delay, so the first retry waits retryDelay itself; the count also
            // drives the restart in Connect.
            m_Failures++;
            m_RetryAt = Time.unscaledTime + delay;
            SetStatus($"{reason}. Переподключение через {Mathf.CeilToInt(delay)} с");
        }

        // Leaving the channel does not sign the player out, so the next
        // session joins through the same login.
        public async void Leave()
        {
            // Makes any Connect that is still awaiting return at its next check.
            m_JoinAttempt++;
            m_Joined = false;
            m_Channel = null;
            m_Connecting = false;
            m_ChannelDead = false;
            m_Failures = 0;
            m_Transmitting = null;
            m_WantTest = false;
            m_Testing = false;
            MicrophoneLevel = 0f;

            UnbindAll();

            // Never logged in, so Vivox holds no channel to leave.
            if (!m_Subscribed) return;

            try
            {
                await VivoxService.Instance.LeaveAllChannelsAsync();
                SetStatus(WaitingStatus);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Leaving the voice channel failed: " + e);
            }
        }

        async Task EnsureLoggedIn()
        {
            var vivox = VivoxService.Instance;

            // A failed uninitialisation is handled like an uninitialised service, so
            // initialisation can still run.
            if (vivox.InitializationState == VivoxInitializationState.Uninitialized
                || vivox.InitializationState == VivoxInitializationState.FailedUninitialization)
                await vivox.InitializeAsync();

            // Handlers are added once per component; RestartVivox leaves m_Subscribed set, so they
            // are not added again after a restart.
            if (!m_Subscribed)
            {
                m_Subscribed = true;
                vivox.ChannelJoined += OnChannelJoined;
                vivox.ChannelLeft += OnChannelLeft;
                vivox.ParticipantRemovedFromChannel += OnParticipantRemoved;
                vivox.AvailableInputDevicesChanged += OnDevicesChanged;
                vivox.LoggedOut += OnLoggedOut;
                vivox.ConnectionRecovering += OnConnectionRecovering;
                vivox.ConnectionRecovered += OnConnectionRecovered;
                vivox.ConnectionFailedToRecover += OnConnectionFailedToRecover;
            }

            if (!vivox.IsLoggedIn) await vivox.LoginAsync();

            RefreshDevices();
            // Devices and volumes are applied again after every login, including one after a
            // restart.
            ApplySettings();
        }

        public void SetMicrophoneTest(bool on)
        {
            // Repeating the current value does nothing and raises no Changed.
            if (m_WantTest == on) return;

            m_WantTest = on;
            Changed?.Invoke();
            ApplyMicrophoneTest();
        }

        async void ApplyMicrophoneTest()
        {
            // Only one loop runs at a time; toggles made while it awaits are picked up by the
            // while condition.
            if (m_ApplyingTest) return;
            m_ApplyingTest = true;

            try
            {
                while (m_Testing != m_WantTest)
                {
                    if (m_WantTest)
                    {
                        // The test can be opened before the game is joined,
                        // so it logs in on its own.
                        await EnsureLoggedIn();
                        var vivox = VivoxService.Instance;

                        m_EchoChannel = ChannelName("echo" + vivox.SignedInPlayerId);
                        await vivox.JoinEchoChannelAsync(m_EchoChannel, ChatCapability.AudioOnly);
                        // Single sends the voice only into the echo channel, so the session
                        // channel does not hear the test.
                        await vivox.SetChannelTransmissionModeAsync(TransmissionMode.Single, m_EchoChannel);
                        m_Testing = true;
                    }
                    else
                    {
                        m_Testing = false;
                        MicrophoneLevel = 0f;

                        await VivoxService.Instance.LeaveChannelAsync(m_EchoChannel);
                        m_Transmitting = null; // restored by Update towards WantsToTransmit
                    }

                    Changed?.Invoke();
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("The microphone test failed: " + e);
                // Clearing the wish as well keeps the loop from retrying the step that failed.
                m_WantTest = false;
                m_Testing = false;
                MicrophoneLevel = 0f;
                // Null lets Update restore the session channel's transmission.
                m_Transmitting = null;
                Changed?.Invoke();
            }
            finally
            {
                m_ApplyingTest = false;
            }
        }

        // Channel names keep only ASCII letters and digits after the prefix.
        static string ChannelName(string sessionId)
        {
            var builder = new StringBuilder("welderia_");
            // char.IsLetterOrDigit also accepts non-ASCII letters, hence c < 128. "Ab-9" gives
            // "welderia_Ab9"; ids differing only in dropped characters share a channel.
            foreach (char c in sessionId)
                if (char.IsLetterOrDigit(c) && c < 128) builder.Append(c);
            return builder.ToString();
        }

        void OnChannelJoined(string channel)
        {
            // Joins of the echo channel or of an earlier session reach here too and are ignored.
            if (channel != m_Channel) return;

            m_Joined = true;
            // Zero lets the next Update bind voices at once.
            m_NextBind = 0f;
            m_Transmitting = null;
            // The dead-audio check waits until this join has carried the player's audio.
            m_SeenInAudio = false;
            m_OutOfAudioSince = -1f;
            ShowJoinedStatus();
        }

        void OnChannelLeft(string channel)
        {
            // Leaves made by ApplyMicrophoneTest itself run with m_ApplyingTest set and do not
            // count as drops.
            if (channel == m_EchoChannel && m_Testing && !m_ApplyingTest)
                StopTestAfterDrop();

            if (channel != m_Channel) return;
            LoseChannel("Голосовой чат прервался");
        }

        // Signing out ends the microphone test and drops the channel, which
        // the retry then joins again.
        void OnLoggedOut()
        {
            m_Recovering = false;
            StopTestAfterDrop();

            if (m_Channel != null) LoseChannel("Голосовой чат отключился от сервера");
        }

        // The connection to the voice server dropped and Vivox is working on
        // restoring it.
        void OnConnectionRecovering()
        {
            Debug.LogWarning("Voice chat lost its connection; Vivox is restoring it.");

            m_Recovering = true;
            m_RecoveringSince = Time.unscaledTime;
            if (m_Channel != null) SetStatus("Связь с голосовым чатом потеряна, восстановление...");
        }

        void OnConnectionRecovered()
        {
            Debug.Log("Voice chat connection restored.");
            m_Recovering = false;

            if (m_Channel == null || m_Connecting) return;

            // When the restored connection no longer carries the channel,
            // it is joined again straight away.
            if (VivoxService.Instance.ActiveChannels.ContainsKey(m_Channel))
            {
                // If already joined, its state is kept; otherwise the channel is treated as
                // freshly joined.
                if (m_Joined) ShowJoinedStatus();
                else OnChannelJoined(m_Channel);
            }
            else
            {
                LoseChannel("Голосовой чат прервался");
                // Set after LoseChannel so the rejoin skips the backoff delay it just scheduled.
                m_RetryAt = Time.unscaledTime;
            }
        }

        void OnConnectionFailedToRecover()
        {
            Debug.LogWarning("Voice chat could not restore its connection.");
            m_Recovering = false;

            if (m_Channel == null) return;
            LoseChannel("Связь с голосовым чатом потеряна");
        }

        void StopTestAfterDrop()
        {
            if (!m_WantTest && !m_Testing) return;

            m_WantTest = false;
            m_Testing = false;
            MicrophoneLevel = 0f;
            m_Transmitting = null;
            Changed?.Invoke();
        }

        void OnParticipantRemoved(VivoxParticipant participant)
        {
            // Only voices bound to the removed participant are released.
            foreach (var player in CoopPlayer.All)
                if (player.Voice.IsBoundTo(participant.PlayerId)) player.Voice.Unbind();
        }

        // ---------------------------------------------------------------------
        // Devices and volume, read from the settings
        // ---------------------------------------------------------------------
        void OnDevicesChanged()
        {
            RefreshDevices();
            ApplySettings();
        }

        void OnSettingsChanged()
        {
            ApplySettings();
            if (m_Joined) ShowJoinedStatus();
        }

        void RefreshDevices()
        {
            m_InputDevices.Clear();
            foreach (var device in VivoxService.Instance.AvailableInputDevices)
            {
                string name = device.DeviceName;
                // The default entries are left out of the list offered to the player;
                // ApplySettings still falls back to SystemDevice.
                if (name == SystemDevice || name == CommunicationDevice || name == NoDevice) continue;
                m_InputDevices.Add(name);
            }

            Changed?.Invoke();
        }

        void ApplySettings()
        {
            // Before the first login there is no Vivox session to set, and every login applies
            // these afterwards.
            if (!m_Subscribed) return;

            var vivox = VivoxService.Instance;

            float volume = GameAudioSettings.Master * GameAudioSettings.Voice;
            // Near zero mutes outright; otherwise the level in dB is clamped to -50..0 before
            // rounding.
            if (volume <= 0.001f) vivox.MuteOutputDevice();
            else
            {
                vivox.UnmuteOutputDevice();
                vivox.SetOutputDeviceVolume(Mathf.RoundToInt(Mathf.Clamp(
                    GameAudioSettings.ToDecibels(volume), -50f, 0f)));
            }

            // Up to unity the microphone slider attenuates in dB; above it,
            // it adds a boost of up to maxMicrophoneBoost.
            float microphone = GameAudioSettings.Microphone;
            if (microphone <= 0.001f) vivox.MuteInputDevice();
            else
            {
                vivox.UnmuteInputDevice();
                // With maxMicrophoneBoost 15, a slider value of 1.4 gives 0.4 × 15 = 6, and 2
                // gives 15.
                float inputDb = microphone <= 1f
                    ? Mathf.Clamp(GameAudioSettings.ToDecibels(microphone), -50f, 0f)
                    : (microphone - 1f) * maxMicrophoneBoost;
                vivox.SetInputDeviceVolume(Mathf.RoundToInt(inputDb));
            }

            // Noise suppression is only written when it differs.
            var settings = vivox.VivoxGlobalAudioSettings;
            if (settings.NoiseSuppressionEnabled != GameAudioSettings.NoiseSuppression)
                settings.NoiseSuppressionEnabled = GameAudioSettings.NoiseSuppression;

            string wanted = GameAudioSettings.InputDevice;
            VivoxInputDevice match = null;
            foreach (var device in vivox.AvailableInputDevices)
            {
                // An exact name match wins wherever it appears; SystemDevice is kept only while
                // nothing matched. If neither is found, the device stays unchanged.
                if (device.DeviceName == wanted) match = device;
                else if (match == null && device.DeviceName == SystemDevice) match = device;
            }

            if (match == null) return;

            var active = vivox.ActiveInputDevice;
            if (active == null || active.DeviceID != match.DeviceID)
                vivox.SetActiveInputDeviceAsync(match);
        }

        // ---------------------------------------------------------------------
        // Placing the voices and moving the microphone
        // ---------------------------------------------------------------------
        void Update()
        {
            // The level follows the echo channel whether or not the session channel is joined.
            if (m_Testing) MicrophoneLevel = ReadMicrophoneLevel();

            if (!m_Joined)
            {
                // A promised recovery is allowed its time; past it, the
                // channel is joined again.
                bool stillRecovering = m_Recovering
                    && Time.unscaledTime - m_RecoveringSince < recoveryTimeout;
                // m_RetryAt holds the backoff set by RetryLater and is zero before any failure.
                if (m_Channel != null && !m_Connecting && !stillRecovering && Time.unscaledTime >= m_RetryAt)
                    Connect();
                return;
            }

            if (!m_Connecting && Time.unscaledTime >= m_NextHealthCheck)
            {
                // Runs once a second rather than every frame.
                m_NextHealthCheck = Time.unscaledTime + 1f;
                CheckChannelHealth();
                // The check may have dropped the channel, and then nothing below applies.
                if (!m_Joined) return;
            }

            m_WantTransmit = WantsToTransmit();
            // During the test the session channel's mode is left alone; after a failed switch,
            // Update waits two seconds.
            if (!m_WantTest && !m_Testing && m_Transmitting != m_WantTransmit
                && Time.unscaledTime >= m_RetryTransmissionAt)
                ApplyTransmission();

            if (CoopPlayer.Local != null && Time.unscaledTime >= m_NextBind)
            {
                m_NextBind = Time.unscaledTime + bindInterval;
                BindVoices();
            }
        }

        // Notices that the channel is gone or has stopped carrying the
        // player's audio, so the retry can join it once more.
        void CheckChannelHealth()
        {
            if (!VivoxService.Instance.ActiveChannels.TryGetValue(m_Channel, out var participants))
            {
                LoseChannel("Голосовой чат прервался");
                return;
            }

            bool inAudio = false;
            foreach (var participant in participants)
                if (participant.IsSelf && participant.IsInAudio) inAudio = true;

            // An echo test has the player out of the channel's audio on
            // purpose, so staying out is not the channel dying then.
            if (inAudio || m_WantTest || m_Testing)
            {
                m_SeenInAudio |= inAudio;
                m_OutOfAudioSince = -1f;
                return;
            }

            // Only a channel that carried the player's audio first and lost
            // it since counts as dropped.
            if (!m_SeenInAudio) return;

            // The first check that finds the player out of audio only starts the clock; the
            // timeout is counted from it.
            if (m_OutOfAudioSince < 0f)
            {
                m_OutOfAudioSince = Time.unscaledTime;
                return;
            }

            if (Time.unscaledTime - m_OutOfAudioSince >= deadAudioTimeout)
            {
                // Marks the channel for leaving before the rejoin, though it is still listed.
                m_ChannelDead = true;
                LoseChannel("Звук голосового чата пропал");
            }
        }

        // Read from the echo channel's own participant list.
        float ReadMicrophoneLevel()
        {
            if (!VivoxService.Instance.ActiveChannels.TryGetValue(m_EchoChannel, out var participants))
                return 0f;

            foreach (var participant in participants)
                if (participant.IsSelf) return Mathf.Clamp01((float)participant.AudioEnergy);

            return 0f;
        }

        bool WantsToTransmit()
        {
            // Voice activation keeps transmission on regardless of focus or key.
            if (GameAudioSettings.VoiceMode == VoiceMode.VoiceActivation) return true;

            // Push to talk only transmits while the game is focused and a
            // local player exists.
            if (!m_Focused || CoopPlayer.Local == null) return false;

            var keyboard = Keyboard.current;
            return keyboard != null && keyboard[pushToTalkKey].isPressed;
        }

        async void ApplyTransmission()
        {
            if (m_ApplyingTransmission) return;
            m_ApplyingTransmission = true;

            try
            {
                while (m_Joined && !m_WantTest && !m_Testing && m_Transmitting != m_WantTransmit)
                {
                    // Taken before the await; if the wish changes meanwhile, the loop runs again.
                    bool transmit = m_WantTransmit;
                    await VivoxService.Instance.SetChannelTransmissionModeAsync(
                        transmit ? TransmissionMode.All : TransmissionMode.None);

                    m_Transmitting = transmit;
                    Changed?.Invoke();
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("Switching the microphone failed: " + e);
                m_Transmitting = null;
                m_RetryTransmissionAt = Time.unscaledTime + 2f;
            }
            finally
            {
                m_ApplyingTransmission = false;
            }
        }

        // Every player's voice has its source on that player's body once the
        // participant's id matches the player's voice id.
        void BindVoices()
        {
            if (!VivoxService.Instance.ActiveChannels.TryGetValue(m_Channel, out var participants))
                return;

            foreach (var participant in participants)
            {
                if (participant.IsSelf) continue;

                foreach (var player in CoopPlayer.All)
                {
                    // A player's VoiceId must equal the participant's PlayerId; every player with
                    // that id gets bound.
                    if (player.VoiceId != participant.PlayerId) continue;
                    // Voices already bound are skipped, so the pass every bindInterval only
                    // touches new ones.
                    if (!player.Voice.IsBoundTo(participant.PlayerId))
                        player.Voice.Bind(m_Channel, participant.PlayerId);
                }
            }
        }

        void UnbindAll()
        {
            foreach (var player in CoopPlayer.All) player.Voice.Unbind();
        }

        void ShowJoinedStatus()
        {
            SetStatus(GameAudioSettings.VoiceMode == VoiceMode.PushToTalk
                ? "Голосовой чат подключён. Говорите, удерживая " + PushToTalkKeyName
                : "Голосовой чат подключён, микрофон включается голосом");
        }

        void SetStatus(string status)
        {
            Status = status;
            Changed?.Invoke();
        }
    }
}
