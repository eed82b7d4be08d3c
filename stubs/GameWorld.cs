// Stand-in for the game's world types, which cannot be had here: the network session, the world,
// zones, wind, characters, ships, build pieces, the object database (ZDOs) and the scene that
// holds the loaded objects. Only what src/ calls, doing what it relies on, plus what a host needs
// to load a world. The world generator is the game's own and is not rebuilt: WorldGenerator.GetHeight
// is a plain rolling height function.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public Vector3 m_position;
    }

    public static ZNet instance;
    /// <summary>The loaded world; null at the menu.</summary>
    public static World m_world;
    public bool m_isServer = true;
    public SimulationDistance m_simulationDistance = new SimulationDistance();
    /// <summary>The public players other than the local one.</summary>
    public List<PlayerInfo> m_otherPlayers = new List<PlayerInfo>();

    private void Awake() => instance = this;
    private void OnDestroy()
    {
        instance = null;
        m_world = null;
    }

    public SimulationDistance GetSyncedSimulationDistance() => m_simulationDistance;
    public void GetOtherPublicPlayers(List<PlayerInfo> players) => players.AddRange(m_otherPlayers);
    public bool IsServer() => m_isServer;
}

public class World
{
    public string m_name = "";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;
    public int m_worldGenVersion;
}

public class SimulationDistance
{
    public bool IsClassic;
    /// <summary>In zones around the player's own.</summary>
    public int NearSimulationDistance = 2;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public int m_zoneSize = 64;
    public float m_waterLevel = 30f;
    /// <summary>How many zones around the player's own are loaded.</summary>
    public int m_activeArea = 2;
    public Dictionary<Vector3, string> m_locationIcons = new Dictionary<Vector3, string>();

    private void Awake() => instance = this;
    private void OnDestroy() => instance = null;

    /// <summary>True, with the terrain's height, where the ground is loaded: in the zones around the player.</summary>
    public bool GetGroundHeight(Vector3 point, out float height)
    {
        height = 0f;
        var player = Player.m_localPlayer;
        if (!player || WorldGenerator.instance == null) return false;
        var here = player.transform.position;
        if (Math.Abs(Zone(point.x) - Zone(here.x)) > m_activeArea || Math.Abs(Zone(point.z) - Zone(here.z)) > m_activeArea) return false;
        height = WorldGenerator.instance.GetHeight(point.x, point.z);
        return true;
    }

    public void GetLocationIcons(Dictionary<Vector3, string> icons)
    {
        foreach (var icon in m_locationIcons) icons[icon.Key] = icon.Value;
    }

    private int Zone(float coordinate) => (int)Math.Floor((coordinate + m_zoneSize / 2f) / m_zoneSize);
}

/// <summary>Not the game's generator: a plain rolling height, 20 m give or take 40, with the sea at 30.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;

    public float GetHeight(float x, float z) => 20f + 40f * MathF.Sin(x / 300f) * MathF.Cos(z / 300f);
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public Vector3 m_windDir = new Vector3(0f, 0f, 1f);
    public float m_windIntensity = 0.5f;

    private void Awake() => instance = this;
    private void OnDestroy() => instance = null;

    public Vector3 GetWindDir() => m_windDir;
    public float GetWindIntensity() => m_windIntensity;
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> all = new List<Character>();
    public string m_name = "";
    /// <summary>The side it fights for; 0 is the players'.</summary>
    public int m_faction;
    public int m_level = 1;
    public float m_health = 100f;
    public float m_maxHealth = 100f;
    public bool m_dead;
    public bool m_tamed;
    public bool m_boss;

    private void Awake() => all.Add(this);
    private void OnDestroy() => all.Remove(this);

    public static List<Character> GetAllCharacters() => all;
    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_dead;
    public int GetLevel() => m_level;
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public bool IsTamed() => m_tamed;
    public bool IsBoss() => m_boss;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
}

public class Player : Character
{
    public static Player m_localPlayer;
    public string m_playerName = "";
    public long m_playerID;
    public Ship m_controlledShip;
    public Character m_hoverCreature;
    public GameObject m_hovering;

    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public Ship GetControlledShip() => m_controlledShip;
    public Character GetHoverCreature() => m_hoverCreature;
    public GameObject GetHoverObject() => m_hovering;
}

public class BaseAI : MonoBehaviour
{
    /// <summary>Enemies are on different sides; players and tamed creatures are on the players' side.</summary>
    public static bool IsEnemy(Character a, Character b) => Side(a) != Side(b);

    private static int Side(Character character) => character.IsPlayer() || character.IsTamed() ? 0 : character.m_faction;
}

public class MonsterAI : BaseAI { }

public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    private static readonly List<Ship> ships = new List<Ship>();
    /// <summary>How far from its centre a player stands on it.</summary>
    public float m_deckRadius = 3f;
    public float m_speed;
    public Speed m_speedSetting;

    private void Awake() => ships.Add(this);
    private void OnDestroy() => ships.Remove(this);

    /// <summary>The ship the local player stands on, or null.</summary>
    public static Ship GetLocalShip()
    {
        var player = Player.m_localPlayer;
        return player ? ships.FirstOrDefault(ship => Utils.DistanceXZ(ship.transform.position, player.transform.position) <= ship.m_deckRadius) : null;
    }

    public float GetSpeed() => m_speed;
    public Speed GetSpeedSetting() => m_speedSetting;
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }

    public string m_name = "";
    public PieceCategory m_category;
    public int m_comfort;
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron }

    public MaterialType m_materialType;
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4 }

    public Type m_type;
}

public class Plant : MonoBehaviour
{
    public GameObject[] m_grownPrefabs = new GameObject[0];
}

public class Pickable : MonoBehaviour { }
public class PickableItem : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
public class TeleportWorld : MonoBehaviour { }
public class PrivateArea : MonoBehaviour { }
public class CraftingStation : MonoBehaviour { }
public class StationExtension : MonoBehaviour { }
public class Smelter : MonoBehaviour { }
public class Fermenter : MonoBehaviour { }
public class CookingStation : MonoBehaviour { }
public class Beehive : MonoBehaviour { }
public class Bed : MonoBehaviour { }
public class Container : MonoBehaviour { }
public class Door : MonoBehaviour { }
public class Fireplace : MonoBehaviour { }
public class ZNetView : MonoBehaviour { }

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) =>
        gameObject.name.EndsWith("(Clone)") ? gameObject.name.Substring(0, gameObject.name.Length - 7) : gameObject.name;

    public static float DistanceXZ(Vector3 a, Vector3 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));
}

public enum UGCType { CharacterName }

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the UTF-16 units: the same on every run and machine.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            // The game's own GetStableHashCode uses a different hash, so it gives different
            // values. A prefab hash or ZDO key saved by the real game will not match one made
            // here. Only hashes made with this stub agree with each other.
            int hash = (int)2166136261;
            foreach (char unit in text) hash = (hash ^ unit) * 16777619;
            return hash;
        }
    }

    /// <summary>The platform's filter of what users write; here the text passes through.</summary>
    public static string FilterUGC(this string text, UGCType type, long userId) => text;
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static ZDOID None => default;
    public bool IsNone() => UserID == 0 && ID == 0;
}

public static class ZDOVars
{
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
}

public static class ZDOExtraData
{
    public enum ConnectionType { None, Portal }
}

/// <summary>One object's saved data: its prefab (by hash), place and values by key.</summary>
public class ZDO
{
    public ZDOID m_uid;
    public int m_prefab;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    private readonly Dictionary<int, long> longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> strings = new Dictionary<int, string>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public long GetLong(int key, long defaultValue = 0L) => longs.TryGetValue(key, out var value) ? value : defaultValue;
    public string GetString(int key, string defaultValue = "") => strings.TryGetValue(key, out var value) ? value : defaultValue;
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => connections.TryGetValue(type, out var id) ? id : ZDOID.None;

    public void Set(int key, long value) => longs[key] = value;
    public void Set(int key, string value) => strings[key] = value;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => connections[type] = target;
}

/// <summary>The session's objects by id. The game's server is not rebuilt: RequestZDO asks nobody.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public Action<ZDO> m_onZDODestroyed;
    private readonly long sessionID;
    private uint nextID;

    public ZDOMan(long sessionID)
    {
        this.sessionID = sessionID;
        instance = this;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(sessionID, ++nextID), m_position = position, m_prefab = prefabHash };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (m_objectsByID.Remove(zdo.m_uid)) m_onZDODestroyed?.Invoke(zdo);
    }

    public List<ZDO> GetPortalList()
    {
        var portals = Game.instance ? Game.instance.m_portalPrefabs.Where(prefab => prefab).Select(prefab => prefab.name.GetStableHashCode()).ToHashSet() : new HashSet<int>();
        return m_objectsByID.Values.Where(zdo => portals.Contains(zdo.GetPrefab())).ToList();
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    public void RequestZDO(ZDOID id) { }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    /// <summary>The loaded objects, by their ZDO.</summary>
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() => instance = this;
    private void OnDestroy() => instance = null;

    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(prefab => prefab && prefab.name.GetStableHashCode() == hash);
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(prefab => prefab && prefab.name == name);
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public List<GameObject> m_portalPrefabs = new List<GameObject>();

    private void Awake() => instance = this;
    private void OnDestroy() => instance = null;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;
    private void OnDestroy() => instance = null;
}

/// <summary>Words for "$token" texts, from a table the host fills.</summary>
public class Localization
{
    public static Localization instance;
    public Dictionary<string, string> m_words = new Dictionary<string, string>();

    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", token => m_words.TryGetValue(token.Groups[1].Value, out var word) ? word : token.Value);
}
