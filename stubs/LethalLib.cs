// Stand-in for LethalLib (a plugin that registers content): it keeps each scrap registration (item, type
// weights, level weights). Not LethalLib: nothing is added to the game's spawn tables.
using System;
using System.Collections.Generic;

namespace LethalLib.Modules
{
    public static class Items
    {
        public sealed class ScrapItem
        {
            public Item item;
            public Dictionary<Levels.LevelTypes, int> levelRarities;
            public Dictionary<string, int> customLevelRarities;
        }

        public static List<ScrapItem> scrapItems { get; } = new List<ScrapItem>();

        public static void RegisterScrap(Item spawnableItem, Dictionary<Levels.LevelTypes, int> levelRarities, Dictionary<string, int> customLevelRarities) =>
            scrapItems.Add(new ScrapItem { item = spawnableItem, levelRarities = levelRarities, customLevelRarities = customLevelRarities });
    }

    public static class Levels
    {
        [Flags]
        public enum LevelTypes { Modded = 1 << 10 }
    }
}
