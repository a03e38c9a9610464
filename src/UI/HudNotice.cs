using System;

namespace WeldeRia.UI
{
    /// <summary>
    /// Lets a gameplay script raise the HUD's pop-up notice without depending on it. The HUD
    /// subscribes here.
    /// </summary>
    public static class HudNotice
    {
        /// <summary>Raised with the text to pop up.</summary>
        public static event Action<string> Shown;

        /// <summary>Shows <paramref name="text"/> as a HUD notice.</summary>
        public static void Show(string text)
        {
            // With no subscriber the text is dropped; nothing is queued for a HUD that subscribes
            // later.
            Shown?.Invoke(text);
        }
    }
}
