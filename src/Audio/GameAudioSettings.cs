using System;
using UnityEngine;

namespace WeldeRia.Audio
{
    /// <summary>
    /// The volume of each mixer group and the microphone settings, saved once for the whole game
    /// in PlayerPrefs. Whoever owns an AudioMixer reads these and pushes them into the mixer.
    /// </summary>
    public static class GameAudioSettings
    {
        const string MasterKey = "audio.master";
        const string SfxKey = "audio.sfx";
        const string VoiceKey = "audio.voice";
        const string InputDeviceKey = "voice.inputDevice";
        const string VoiceModeKey = "voice.mode";
        const string MicrophoneKey = "voice.microphone";
        const string NoiseSuppressionKey = "voice.noiseSuppression";

        /// <summary>
        /// Microphone gain may boost to twice, unlike the group volumes, which are capped at 1.
        /// </summary>
        public const float MaxMicrophone = 2f;

        static bool s_Loaded;
        static float s_Master = 1f;
        static float s_Sfx = 1f;
        static float s_Voice = 1f;
        static string s_InputDevice = string.Empty;
        static VoiceMode s_VoiceMode = VoiceMode.VoiceActivation;
        static float s_Microphone = 1f;
        static bool s_NoiseSuppression = true;

        /// <summary>
        /// Raised only when a value actually changes. Load never raises it.
        /// </summary>
        public static event Action Changed;

        /// <summary> Linear gain of the Master group, 0..1. </summary>
        public static float Master
        {
            get { Load(); return s_Master; }
            set => SetVolume(ref s_Master, MasterKey, value);
        }

        /// <summary> Linear gain of the SFX group, 0..1. </summary>
        public static float Sfx
        {
            get { Load(); return s_Sfx; }
            set => SetVolume(ref s_Sfx, SfxKey, value);
        }

        /// <summary> Linear gain of the Voice group, 0..1. </summary>
        public static float Voice
        {
            get { Load(); return s_Voice; }
            set => SetVolume(ref s_Voice, VoiceKey, value);
        }

        /// <summary> Linear gain of the microphone, 0..MaxMicrophone. </summary>
        public static float Microphone
        {
            get { Load(); return s_Microphone; }
            set => SetVolume(ref s_Microphone, MicrophoneKey, value, MaxMicrophone);
        }

        public static bool NoiseSuppression
        {
            get { Load(); return s_NoiseSuppression; }
            set
            {
                // Loaded before comparing: otherwise a saved value would be compared against the
                // default, and a change could be dropped.
                Load();
                if (s_NoiseSuppression == value)
                    return;
                s_NoiseSuppression = value;
                PlayerPrefs.SetInt(NoiseSuppressionKey, value ? 1 : 0);
                Changed?.Invoke();
            }
        }

        public static string InputDevice
        {
            get { Load(); return s_InputDevice; }
            set
            {
                Load();
                // Null is kept as empty, so it compares equal to an unset device and PlayerPrefs
                // gets a string.
                value ??= string.Empty;
                if (s_InputDevice == value)
                    return;
                s_InputDevice = value;
                PlayerPrefs.SetString(InputDeviceKey, value);
                Changed?.Invoke();
            }
        }

        public static VoiceMode VoiceMode
        {
            get { Load(); return s_VoiceMode; }
            set
            {
                Load();
                if (s_VoiceMode == value)
                    return;
                s_VoiceMode = value;
                PlayerPrefs.SetInt(VoiceModeKey, (int)value);
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// The setters never call PlayerPrefs.Save; this writes their changes to disk.
        /// </summary>
        public static void Flush() => PlayerPrefs.Save();

        /// <summary>
        /// A linear gain as the decibels an AudioMixer parameter takes. Zero and near zero become
        /// a fixed floor of -80 dB.
        /// </summary>
        public static float ToDecibels(float volume)
        {
            // 0.5 gives about -6 dB and 0.1 gives -20 dB. The threshold 0.0001 is exactly -80 dB,
            // so the floor joins the curve without a step.
            return volume <= 0.0001f ? -80f : Mathf.Log10(volume) * 20f;
        }

        static void SetVolume(ref float field, string key, float value, float max = 1f)
        {
            Load();
            // Clamped before the comparison, so a value that clamps to the current one counts as
            // no change.
            value = Mathf.Clamp(value, 0f, max);
            // Float noise from a slider neither writes nor raises Changed.
            if (Mathf.Approximately(field, value))
                return;
            field = value;
            PlayerPrefs.SetFloat(key, value);
            Changed?.Invoke();
        }

        static void Load()
        {
            if (s_Loaded)
                return;
            s_Loaded = true;
            // Stored values are clamped as well, in case the prefs hold something out of range.
            s_Master = Mathf.Clamp01(PlayerPrefs.GetFloat(MasterKey, 1f));
            s_Sfx = Mathf.Clamp01(PlayerPrefs.GetFloat(SfxKey, 1f));
            s_Voice = Mathf.Clamp01(PlayerPrefs.GetFloat(VoiceKey, 1f));
            s_InputDevice = PlayerPrefs.GetString(InputDeviceKey, string.Empty);
            s_Microphone = Mathf.Clamp(PlayerPrefs.GetFloat(MicrophoneKey, 1f), 0f, MaxMicrophone);
            s_NoiseSuppression = PlayerPrefs.GetInt(NoiseSuppressionKey, 1) != 0;
            // Only 1 reads as PushToTalk. Any other stored int falls back to VoiceActivation.
            s_VoiceMode = PlayerPrefs.GetInt(VoiceModeKey, 0) == 1 ? VoiceMode.PushToTalk : VoiceMode.VoiceActivation;
        }

        /// <summary>
        /// With Domain Reload off, statics survive from one play session to the next, so the
        /// settings would not be re-read and old subscribers would still be listening.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            s_Loaded = false;
            // Every subscriber is dropped, including scene objects; they subscribe again in
            // OnEnable.
            Changed = null;
        }
    }
}
