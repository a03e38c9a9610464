using Unity.Services.Vivox.AudioTaps;
using UnityEngine;

namespace WeldeRia.Audio
{
    /// <summary>
    /// A remote player's voice, played through a Vivox participant tap on this object.
    /// </summary>
    public class PlayerVoice : MonoBehaviour
    {
        [SerializeField] VivoxParticipantTap tap;

        string m_PlayerId;

        public bool IsBoundTo(string playerId)
        {
            // An inactive voice never counts as bound, whatever id it still holds.
            return gameObject.activeSelf && m_PlayerId == playerId;
        }

        public void Bind(string channel, string playerId)
        {
            m_PlayerId = playerId;
            // The channel is named here rather than left for the tap to pick.
            tap.AutoAcquireChannel = false;
            tap.ChannelName = channel;
            tap.ParticipantName = playerId;
            // Heard through the tap only, not a second time in the channel's own mix.
            tap.SilenceInChannelAudioMix = true;
            // Activated last, so the tap is enabled only after its channel and participant are
            // set.
            gameObject.SetActive(true);
        }

        public void Unbind()
        {
            m_PlayerId = null;
            gameObject.SetActive(false);
        }
    }
}
