// Stand-in for Unity Vivox (Unity.Services.Vivox): a plain voice server stand-in that lets the
// project's code run, offline. It initializes, logs in as the signed-in player, joins channels
// with the player as their only participant, leaves them, and lists only the system default
// input device. It keeps the devices' mute and volume and the channels transmitted into. Tasks
// come back completed and events are raised at once, on the caller's thread.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;

namespace Unity.Services.Vivox
{
    public sealed class VivoxService
    {
        public static VivoxService Instance { get; } = new VivoxService();

        readonly Dictionary<string, IReadOnlyList<VivoxParticipant>> m_Channels = new Dictionary<string, IReadOnlyList<VivoxParticipant>>();
        // No microphone can be enumerated offline: only the system's default entry.
        readonly VivoxInputDevice[] m_InputDevices = { new VivoxInputDevice("Default System Device", "default") };
        TransmissionMode m_Transmission = TransmissionMode.All;
        string m_TransmissionChannel;

        public event Action<string> ChannelJoined;
        public event Action<string> ChannelLeft;
        // Offline no other participant joins a channel, so this and the connection events are never raised.
        public event Action<VivoxParticipant> ParticipantRemovedFromChannel;
        public event Action AvailableInputDevicesChanged;
        public event Action LoggedOut;
        public event Action ConnectionRecovering;
        public event Action ConnectionRecovered;
        public event Action ConnectionFailedToRecover;

        public VivoxInitializationState InitializationState { get; private set; }
        public bool IsLoggedIn { get; private set; }
        public string SignedInPlayerId { get; private set; }

        /// The joined channels, each with its participants.
        public IReadOnlyDictionary<string, IReadOnlyList<VivoxParticipant>> ActiveChannels => m_Channels;

        public IReadOnlyList<VivoxInputDevice> AvailableInputDevices => m_InputDevices;
        /// Null until initialization picks the system default.
        public VivoxInputDevice ActiveInputDevice { get; private set; }

        public VivoxGlobalAudioSettings VivoxGlobalAudioSettings { get; } = new VivoxGlobalAudioSettings();

        public bool IsOutputDeviceMuted { get; private set; }
        public int OutputDeviceVolume { get; private set; }
        public bool IsInputDeviceMuted { get; private set; }
        public int InputDeviceVolume { get; private set; }

        /// The joined channels the player's voice goes into: all of them, the one named, or none.
        public IReadOnlyList<string> TransmittingChannels
            => m_Transmission == TransmissionMode.All ? new List<string>(m_Channels.Keys)
                : m_Transmission == TransmissionMode.Single && m_Channels.ContainsKey(m_TransmissionChannel) ? new[] { m_TransmissionChannel }
                : new string[0];

        public Task InitializeAsync()
        {
            if (UnityServices.State != ServicesInitializationState.Initialized)
                return Task.FromException(new InvalidOperationException("Unity Services are not initialized: call UnityServices.InitializeAsync first."));
            if (InitializationState != VivoxInitializationState.Initialized)
            {
                InitializationState = VivoxInitializationState.Initialized;
                ActiveInputDevice = m_InputDevices[0];
            }
            return Task.CompletedTask;
        }

        /// Drops the login and every channel at once, without events; the subscribers stay.
        public void Uninitialize()
        {
            m_Channels.Clear();
            IsLoggedIn = false;
            SignedInPlayerId = null;
            ActiveInputDevice = null;
            InitializationState = VivoxInitializationState.Uninitialized;
        }

        public Task LoginAsync()
        {
            if (InitializationState != VivoxInitializationState.Initialized)
                return Task.FromException(new InvalidOperationException("Vivox is not initialized."));
            if (!AuthenticationService.Instance.IsSignedIn)
                return Task.FromException(new InvalidOperationException("The player is not signed in to Unity Authentication."));
            IsLoggedIn = true;
            SignedInPlayerId = AuthenticationService.Instance.PlayerId;
            return Task.CompletedTask;
        }

        public Task JoinGroupChannelAsync(string channelName, ChatCapability capability) => Join(channelName);

        /// The echo channel plays the player's voice back; here it is joined like any channel.
        public Task JoinEchoChannelAsync(string channelName, ChatCapability capability) => Join(channelName);

        Task Join(string channelName)
        {
            if (!IsLoggedIn)
                return Task.FromException(new InvalidOperationException("Not logged in to Vivox."));
            if (string.IsNullOrEmpty(channelName))
                return Task.FromException(new ArgumentException("A channel needs a name.", nameof(channelName)));
            if (m_Channels.ContainsKey(channelName))
                return Task.CompletedTask;

            // No microphone reaches the stand-in, so the player's voice carries no energy.
            var self = new VivoxParticipant(SignedInPlayerId, true) { IsInAudio = true, AudioEnergy = 0 };
            m_Channels.Add(channelName, new List<VivoxParticipant> { self });
            ChannelJoined?.Invoke(channelName);
            return Task.CompletedTask;
        }

        /// Leaving a channel that is not joined does nothing.
        public Task LeaveChannelAsync(string channelName)
        {
            if (channelName == null || !m_Channels.Remove(channelName))
                return Task.CompletedTask;
            ChannelLeft?.Invoke(channelName);
            return Task.CompletedTask;
        }

        public Task LeaveAllChannelsAsync()
        {
            foreach (string channel in new List<string>(m_Channels.Keys))
                LeaveChannelAsync(channel);
            return Task.CompletedTask;
        }

        public Task SetChannelTransmissionModeAsync(TransmissionMode mode, string channelName = null)
        {
            if (!IsLoggedIn)
                return Task.FromException(new InvalidOperationException("Not logged in to Vivox."));
            if (mode == TransmissionMode.Single && (channelName == null || !m_Channels.ContainsKey(channelName)))
                return Task.FromException(new ArgumentException("Single transmission needs a joined channel: " + channelName + ".", nameof(channelName)));
            m_Transmission = mode;
            m_TransmissionChannel = channelName;
            return Task.CompletedTask;
        }

        public void MuteOutputDevice() => IsOutputDeviceMuted = true;
        public void UnmuteOutputDevice() => IsOutputDeviceMuted = false;
        public void SetOutputDeviceVolume(int value) => OutputDeviceVolume = value;

        public void MuteInputDevice() => IsInputDeviceMuted = true;
        public void UnmuteInputDevice() => IsInputDeviceMuted = false;
        public void SetInputDeviceVolume(int value) => InputDeviceVolume = value;

        public Task SetActiveInputDeviceAsync(VivoxInputDevice device)
        {
            foreach (VivoxInputDevice available in m_InputDevices)
            {
                if (device != null && available.DeviceID == device.DeviceID)
                {
                    ActiveInputDevice = available;
                    return Task.CompletedTask;
                }
            }
            return Task.FromException(new ArgumentException("No such input device: " + device?.DeviceName + ".", nameof(device)));
        }
    }
}
