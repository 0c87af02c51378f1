// Stand-in for LethalLevelLoader: a dungeon flow with its name and its planet entries' rarities, which
// ConservatoryWeight finds through reflection. Not LethalLevelLoader: no content is loaded.
using System.Collections.Generic;
using UnityEngine;

namespace LethalLevelLoader
{
    public class ExtendedDungeonFlow : ScriptableObject
    {
        public string DungeonName;
        public LevelMatchingProperties LevelMatchingProperties = new LevelMatchingProperties();
    }

    public class LevelMatchingProperties
    {
        public List<StringWithRarity> planetNames = new List<StringWithRarity>();
    }

    public class StringWithRarity
    {
        public StringWithRarity(string name, int rarity) { Name = name; Rarity = rarity; }
        public string Name { get; }
        public int Rarity { get; set; }
    }
}
