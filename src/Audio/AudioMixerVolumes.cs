/*
 * Pushes the three saved volume settings into an AudioMixer as decibels. It does this once at
 * Start, and again each time GameAudioSettings raises Changed while this component is enabled.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace WeldeRia.Audio
{
    /// <summary>
    /// Exposed volume parameters of an AudioMixer, driven by the settings.
    /// </summary>
    public class AudioMixerVolumes : MonoBehaviour
    {
        [Tooltip("Exposed parameters of the mixer: volumes of its Master, SFX and Voice groups.")]
        [SerializeField] string masterParameter = "MasterVolume";
        [SerializeField] string sfxParameter = "SfxVolume";
        [SerializeField] string voiceParameter = "VoiceVolume";
        [SerializeField] AudioMixer mixer;

        /// <summary>
        /// The subscription lasts from enable to disable, so a disabled component is not called
        /// back.
        /// </summary>
        void OnEnable() => GameAudioSettings.Changed += Apply;
        void OnDisable() => GameAudioSettings.Changed -= Apply;
        void Start() => Apply();

        void Apply()
        {
            // ToDecibels turns a linear gain into dB. For example, 0.5 gives about -6 dB, and 0
            // gives the -80 dB floor.
            mixer.SetFloat(masterParameter, GameAudioSettings.ToDecibels(GameAudioSettings.Master));
            mixer.SetFloat(sfxParameter,    GameAudioSettings.ToDecibels(GameAudioSettings.Sfx));
            mixer.SetFloat(voiceParameter,  GameAudioSettings.ToDecibels(GameAudioSettings.Voice));
        }
    }
}
