using System.Text;
using UnityEngine;

namespace WeldeRia.Player
{
    /// <summary>What the player calls themselves and looks like, kept on this machine.</summary>
    public static class PlayerProfile
    {
        public const int MaxNicknameLength = 16;

        /// <summary>What the tag says until the player types something else.</summary>
        public const string DefaultNickname = "Шахтёр";

        const string NicknameKey = "profile.nickname";
        const string OutfitKey = "profile.outfit";

        /// <summary>The name with the fallback applied, which is the one every tag reads.</summary>
        public static string Nickname
        {
            get
            {
                // The name is sanitized on read as well, so whatever is stored under the key still
                // obeys the rules.
                string typed = Sanitize(PlayerPrefs.GetString(NicknameKey, string.Empty));
                return typed.Length > 0 ? typed : DefaultNickname;
            }
            set
            {
                // Storing an empty result makes every tag show the default while the input field
                // shows empty. Changed is raised even when nothing differs.
                PlayerPrefs.SetString(NicknameKey, Sanitize(value));
                PlayerPrefs.Save();
                Changed?.Invoke();
            }
        }

        /// <summary>What the player typed, empty if they typed nothing: for the input field.</summary>
        public static string TypedNickname => Sanitize(PlayerPrefs.GetString(NicknameKey, string.Empty));

        /// <summary>An index into the outfit palette.</summary>
        public static int OutfitIndex
        {
            // Stored unchecked; the palette clamps it when it is applied.
            get => PlayerPrefs.GetInt(OutfitKey, 0);
            set
            {
                PlayerPrefs.SetInt(OutfitKey, value);
                PlayerPrefs.Save();
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// Drops control characters, turns runs of whitespace into one space between words,
        /// and stops at <see cref="MaxNicknameLength"/>.
        /// </summary>
        public static string Sanitize(string raw)
        {
            // Null and empty both become empty.
            if (string.IsNullOrEmpty(raw))
            {
                return string.Empty;
            }

            var builder = new StringBuilder(raw.Length);
            bool pendingSpace = false;
            foreach (char c in raw)
            {
                // Tab, newline and other control characters are dropped before the whitespace
                // test, so "a\tb" becomes "ab".
                if (char.IsControl(c))
                {
                    continue;
                }

                if (char.IsWhiteSpace(c))
                {
                    // Runs of spaces and tabs count once, and only between letters.
                    pendingSpace = builder.Length > 0;
                    continue;
                }

                if (pendingSpace)
                {
                    // A space needs room for the letter after it, or the name would end one past
                    // the limit.
                    if (builder.Length >= MaxNicknameLength - 1)
                    {
                        break;
                    }

                    builder.Append(' ');
                }

                pendingSpace = false;
                builder.Append(c);
                // The count is in chars, spaces included, so the result is at most 16.
                if (builder.Length >= MaxNicknameLength)
                {
                    break;
                }
            }

            return builder.ToString();
        }

        /// <summary>Raised when the nickname or the outfit changes, so a local miner can repaint.</summary>
        public static event System.Action Changed;
    }
}
