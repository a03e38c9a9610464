// Stand-in for the data types of Unity Vivox (Unity.Services.Vivox): states, modes, participants,
// input devices and the global audio settings; they keep what the voice server stand-in sets.
namespace Unity.Services.Vivox
{
    public enum VivoxInitializationState
    {
        Uninitialized,
        Initialized,
        FailedUninitialization
    }

    public enum ChatCapability
    {
        AudioOnly
    }

    /// Which channels the player's voice is sent to: none, one named channel, or all joined ones.
    public enum TransmissionMode
    {
        None,
        Single,
        All
    }

    public class VivoxParticipant
    {
        public string PlayerId { get; }
        public bool IsSelf { get; }
        public bool IsInAudio { get; internal set; }
        /// The loudness of the participant's voice, 0..1.
        public double AudioEnergy { get; internal set; }

        internal VivoxParticipant(string playerId, bool isSelf)
        {
            PlayerId = playerId;
            IsSelf = isSelf;
        }
    }

    public class VivoxInputDevice
    {
        public string DeviceName { get; }
        public string DeviceID { get; }

        internal VivoxInputDevice(string name, string id)
        {
            DeviceName = name;
            DeviceID = id;
        }
    }

    public class VivoxGlobalAudioSettings
    {
        public bool NoiseSuppressionEnabled { get; set; }
    }
}
