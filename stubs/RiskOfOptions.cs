// Stand-in for the mod settings menu: it keeps each option, and a key set on the settings screen
// goes into the option's config entry.
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        public static readonly List<KeyBindOption> Options = new List<KeyBindOption>();

        public static void AddOption(KeyBindOption option) => Options.Add(option);
    }
}

namespace RiskOfOptions.Options
{
    public class KeyBindOption
    {
        public readonly ConfigEntry<KeyboardShortcut> configEntry;

        public KeyBindOption(ConfigEntry<KeyboardShortcut> configEntry) { this.configEntry = configEntry; }

        // What the settings screen does when a key is pressed for this option.
        public void Bind(KeyCode key) => configEntry.Value = new KeyboardShortcut(key);
    }
}
