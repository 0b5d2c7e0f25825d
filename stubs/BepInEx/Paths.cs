// Stand-in for the BepInEx mod loader's API: the folders the loader sets before it calls a patcher.
namespace BepInEx {
    public static class Paths {
        /// <summary>The folder of the settings files, BepInEx/config under the game.</summary>
        public static string ConfigPath { get; set; }

        /// <summary>The folder of the installed mods, BepInEx/plugins under the game.</summary>
        public static string PluginPath { get; set; }
    }
}
