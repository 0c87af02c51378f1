// The hosts' part of a run, and no more: BepInEx loads the Mod Menu stand-in and Verdant, the game builds its
// world, starts GameNetworkManager and hosts a lobby in orbit over 41-Experimentation; then each step runs in order:
//   land             the ship lands on the current level: its scene loads and the round starts
//   weather=NAME     the current level's weather (Stormy, Rainy, None)
//   wait=SECONDS     the game runs that long, in frames of 0.1 s
//   ROW, ROW=OPTION  presses that Mod Menu row (with an option or a value) and prints the reply
using System;
using System.Globalization;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using LethalLevelLoader;
using ModMenu;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Game
{
    public const float FrameSeconds = 0.1f;

    public static StartOfRound Round;
    public static PlayerControllerB Player;
    public static ExtendedDungeonFlow Conservatory;

    public static void Main(string[] args)
    {
        Start(true);
        foreach (string step in args)
            Step(step);
    }

    public static void Start(bool modMenu)
    {
        Chainloader.Load(modMenu ? new[] { typeof(ModMenuPlugin), typeof(Verdant.Plugin) } : new[] { typeof(Verdant.Plugin) });

        NetworkManager net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        GameObject fish = new GameObject("PlasticFish");
        fish.SetActive(false);   // a prefab, not in the world
        fish.AddComponent<AudioSource>();
        fish.AddComponent<PhysicsProp>().itemProperties = new Item { name = "PlasticFish", itemName = "Plastic fish", isScrap = true, minValue = 25, maxValue = 70 };
        new GameObject("ScanNode").AddComponent<ScanNodeProperties>().transform.SetParent(fish.transform, false);
        net.AddNetworkPrefab(fish);

        new GameObject("Terminal").AddComponent<Terminal>().groupCredits = 60;
        new GameObject("HUDManager").AddComponent<HUDManager>();
        RoundManager rounds = new GameObject("RoundManager").AddComponent<RoundManager>();
        rounds.spawnedScrapContainer = new GameObject("SpawnedScrap").transform;
        Player = new GameObject("Player").AddComponent<PlayerControllerB>();
        Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        Round.levels = new[]
        {
            new SelectableLevel { name = "ExperimentationLevel", PlanetName = "41 Experimentation", sceneName = "Level1Experimentation", levelID = 0 },
            new SelectableLevel { name = "VerdantLevel", PlanetName = "33 Verdant", sceneName = "Verdant", levelID = 1 },
        };
        Round.currentLevel = Round.levels[0];
        Round.localPlayerController = Player;
        Round.middleOfShipNode = new GameObject("MiddleOfShip").transform;
        // LethalLevelLoader's "Conservatory" flow, as it holds it once the moon's content has loaded.
        Conservatory = new ExtendedDungeonFlow { DungeonName = "Conservatory" };
        Conservatory.LevelMatchingProperties.planetNames.Add(new StringWithRarity("33 Verdant", 100));
        Conservatory.LevelMatchingProperties.planetNames.Add(new StringWithRarity("Verdant", 100));

        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        Engine.Frame(FrameSeconds);   // GameNetworkManager.Start
        net.StartHost();
        Console.WriteLine("[Game] hosting a lobby in orbit over " + Round.currentLevel.PlanetName);
    }

    public static void Step(string step)
    {
        int eq = step.IndexOf('=');
        string name = eq < 0 ? step : step.Substring(0, eq), value = eq < 0 ? null : step.Substring(eq + 1);
        if (step == "land")
            Land();
        else if (name == "weather")
            Round.currentLevel.currentWeather = Enum.Parse<LevelWeatherType>(value, true);
        else if (name == "wait")
            for (float t = float.Parse(value, CultureInfo.InvariantCulture); t > 0.001f; t -= FrameSeconds)
                Engine.Frame(FrameSeconds);
        else
            Console.WriteLine("[Menu] " + step + " -> " + (MenuApi.Press(name, value) ?? "(no reply)"));
    }

    // The moon's scene: the ground, a main entrance and a fire exit; on Verdant the dome's skylight panels 26 m up.
    public static void Land()
    {
        SelectableLevel level = Round.currentLevel;
        GameObject ground = new GameObject("Ground");
        BoxCollider floor = ground.AddComponent<BoxCollider>();
        floor.center = new Vector3(0f, -0.5f, 0f);
        floor.size = new Vector3(600f, 1f, 600f);
        Entrance("MainEntrance", 0, new Vector3(30f, 0f, 40f));
        Entrance("FireExit", 1, new Vector3(-40f, 0f, 55f));
        if (level.sceneName == "Verdant")
        {
            new GameObject("SkylightCrown").transform.position = new Vector3(60f, 27f, 0f);
            for (int i = 0; i < 6; i++)
                new GameObject("SkylightPanel" + i).transform.position =
                    new Vector3(60f + 3f * MathF.Cos(i * MathF.PI / 3f), 26f, 3f * MathF.Sin(i * MathF.PI / 3f));
        }
        SceneManager.LoadScene(level.sceneName, LoadSceneMode.Additive);
        Round.inShipPhase = false;
        Round.shipHasLanded = true;
        Console.WriteLine("[Game] the ship has landed on " + level.PlanetName + " (" + level.currentWeather + ")");
    }

    private static void Entrance(string name, int id, Vector3 at)
    {
        EntranceTeleport door = new GameObject(name).AddComponent<EntranceTeleport>();
        door.transform.position = at;
        door.isEntranceToBuilding = true;
        door.entranceId = id;
        door.entrancePoint = new GameObject(name + "Point").transform;
        door.entrancePoint.SetParent(door.transform, false);
        door.entrancePoint.localPosition = new Vector3(0f, 0f, -2f);
    }
}
