// Stand-in for Unity Vivox's participant audio tap (Unity.Services.Vivox.AudioTaps): keeps which
// channel and participant it plays. Offline no remote voice arrives, so it plays nothing.
using UnityEngine;

namespace Unity.Services.Vivox.AudioTaps
{
    public class VivoxParticipantTap : MonoBehaviour
    {
        /// When on, the tap picks the channel itself instead of ChannelName.
        public bool AutoAcquireChannel { get; set; } = true;
        public string ChannelName { get; set; }
        public string ParticipantName { get; set; }
        /// When on, the participant is heard only through this tap, not in the channel's mix.
        public bool SilenceInChannelAudioMix { get; set; }
    }
}
