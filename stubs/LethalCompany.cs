// Stand-in for Lethal Company's own classes (Assembly-CSharp): the members Verdant calls, each doing the game's
// plain job (routing the ship, teleporting and damaging a player, setting a scrap value). Not the game.
using System;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

/// <summary>
/// Only three of the game's weathers are here: DustClouds, Foggy, Flooded and Eclipsed are absent,
/// so Enum.Parse rejects those names.
/// </summary>
public enum LevelWeatherType { None = -1, Rainy = 1, Stormy = 2 }

public class SelectableLevel : ScriptableObject
{
    public string PlanetName, sceneName;
    public int levelID;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public SelectableLevel[] levels;
    public SelectableLevel currentLevel;
    public PlayerControllerB localPlayerController;
    public Transform middleOfShipNode;
    public bool inShipPhase = true, shipHasLanded, travellingToNewLevel;
    public int collidersAndRoomMaskAndDefault = 1 << 0 | 1 << 8 | 1 << 11;   // Default, Room, Colliders

    private void Awake() => Instance = this;

    // The game's level change: the ship is routed to that level and the credits are what the terminal keeps.
    public void ChangeLevelServerRpc(int levelID, int newGroupCreditsAmount)
    {
        currentLevel = levels[levelID];
        FindObjectOfType<Terminal>().groupCredits = newGroupCreditsAmount;
    }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance { get; private set; }
    public Transform spawnedScrapContainer;
    private void Awake() => Instance = this;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }
    private void Awake() => Instance = this;

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        Console.WriteLine($"[HUD] {(isWarning ? "(!) " : "")}{headerText}: {bodyText}");
}

public class Terminal : MonoBehaviour
{
    public int groupCredits;
}

public class EntranceTeleport : MonoBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;
    public Transform entrancePoint;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    private void Start() => Instance = this;
}

public class Item : ScriptableObject
{
    public string itemName;
    public Sprite itemIcon;
    public GameObject spawnPrefab;
    public bool isScrap, twoHanded, requiresBattery, isConductiveMetal;
    public int minValue, maxValue, creditsWorth;
    public float weight = 1f, verticalOffset;
    public Vector3 restingRotation, positionOffset, rotationOffset;
    public Mesh[] meshVariants = Array.Empty<Mesh>();
    public Material[] materialVariants = Array.Empty<Material>();
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int scrapValue, nodeType, minRange, maxRange;
}

public class GrabbableObject : MonoBehaviour
{
    public Item itemProperties;
    public bool grabbable, grabbableToEnemies, isInFactory;
    public MeshRenderer mainObjectRenderer;
    public float fallTime;
    public int scrapValue;

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        ScanNodeProperties scan = GetComponentInChildren<ScanNodeProperties>();
        if (scan == null) return;
        scan.scrapValue = setValueTo;
        scan.subText = "Value: $" + setValueTo;
    }
}

public class PhysicsProp : GrabbableObject { }

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public int health = 100;
        public bool isPlayerDead, isInsideFactory, isInElevator, isInHangarShipRoom;

        /// <summary>
        /// Only the position moves: withRotation and rot are ignored, though the game's method
        /// turns the player when withRotation is set.
        /// </summary>
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true) =>
            transform.position = pos;

        // Takes the health; at 0 the player dies.
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true)
        {
            if (isPlayerDead) return;
            health = Math.Max(0, health - damageNumber);
            isPlayerDead = health == 0;
            Console.WriteLine($"[Game] {name} took {damageNumber} damage: health {health}{(isPlayerDead ? ", dead" : "")}");
        }
    }
}
