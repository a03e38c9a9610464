// Stand-in for Unity Authentication (Unity.Services.Authentication): a plain sign-in stand-in that
// lets the project's code run, offline. It signs in anonymously with a player id made once (random
// letters and digits) and kept in PlayerPrefs, as the real service keeps it per device.
using System;
using System.Threading.Tasks;
using Unity.Services.Core;
using UnityEngine;

namespace Unity.Services.Authentication
{
    public sealed class AuthenticationService
    {
        const string PlayerIdKey = "Unity.Services.Authentication.PlayerId";
        const string IdCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        const int IdLength = 28;

        public static AuthenticationService Instance { get; } = new AuthenticationService();

        public bool IsSignedIn { get; private set; }

        /// The signed-in player's id; null until the first sign-in.
        public string PlayerId { get; private set; }

        public Task SignInAnonymouslyAsync()
        {
            if (UnityServices.State != ServicesInitializationState.Initialized)
                return Task.FromException(new InvalidOperationException("Unity Services are not initialized: call UnityServices.InitializeAsync first."));
            if (IsSignedIn)
                return Task.FromException(new InvalidOperationException("The player is already signed in."));

            string id = PlayerPrefs.GetString(PlayerIdKey, "");
            if (string.IsNullOrEmpty(id))
            {
                id = new string(System.Random.Shared.GetItems(IdCharacters.AsSpan(), IdLength));
                PlayerPrefs.SetString(PlayerIdKey, id);
                PlayerPrefs.Save();
            }
            PlayerId = id;
            IsSignedIn = true;
            return Task.CompletedTask;
        }
    }
}
