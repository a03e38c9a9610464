namespace WeldeRia.Audio
{
    // How the microphone opens: by voice, or only while its key is held.
    public enum VoiceMode
    {
        /// <summary>
        /// Saved as its int, so the order of these members must stay as it is:
        /// VoiceActivation 0, PushToTalk 1.
        /// </summary>
        VoiceActivation,
        PushToTalk,
    }
}
