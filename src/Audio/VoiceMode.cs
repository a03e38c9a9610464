namespace WeldeRia.Audio
{
    // How the microphone opens: by voice, or only while its key is held.
    public enum VoiceMode
    {
        /// <summary>
        /// Members take byte-free int values by order: VoiceActivation 0, PushToTalk 1.
        /// </summary>
        VoiceActivation,
        PushToTalk,
    }
}
