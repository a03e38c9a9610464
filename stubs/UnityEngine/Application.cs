// Stand-in for Unity's Application (UnityEngine): the data folder comes from the environment
// variable WELDERIA_DATA (else the user's application data), and Quit stops the frame loop.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public static bool isPlaying => true;

        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("WELDERIA_DATA");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WeldeRia");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static void Quit() => Engine.QuitRequested = true;
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}
