// Stand-in for the engine's Application: run-time facts (batch mode, paths, platform) for a headless player.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public static bool isBatchMode { get; set; } = true;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static string version { get; set; } = "1.0";
        public static string unityVersion => "2022.3.0f1";
        public static string productName { get; set; } = "Game";
        public static string dataPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "Data");
        public static string persistentDataPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "persistent");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string temporaryCachePath => Path.GetTempPath();
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;

        public static event Action quitting;
        public static void Quit() => quitting?.Invoke();
        public static void Quit(int exitCode) => quitting?.Invoke();
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }
    public enum SystemLanguage { English = 10, Korean = 23, Unknown = 43 }
}
