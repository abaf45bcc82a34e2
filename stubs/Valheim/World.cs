// Stand-ins for the game's world: zones, terrain, weather, profiles, the network's object manager
// and effects. The stand-in world is flat ground at height 0; most members here only serve src/Dev's
// world scenes.
using System;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public void Awake() => instance = this;

    public float m_waterLevel = -1f;

    public float GetGroundHeight(Vector3 p) => 0f;

    public bool IsZoneLoaded(Vector3 point) => true;
}

public class WorldGenerator
{
    public static WorldGenerator instance;

    public Heightmap.Biome GetBiome(Vector3 point) => Heightmap.Biome.Meadows;

    public float GetHeight(float wx, float wy) => 0f;
}

public class Heightmap : MonoBehaviour
{
    public enum Biome
    {
        Meadows
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public void Awake() => instance = this;

    public bool m_debugTimeOfDay;
    public float m_debugTime;
    public string m_debugEnv = "";
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public void Awake() => instance = this;

    public bool m_userHidden;
}

public class Game : MonoBehaviour
{
    public static int m_worldLevel;

    public static void SetProfile(string filename, FileHelpers.FileSource fileSource) { }
}

public class PlayerProfile
{
    public bool m_firstSpawn = true;

    public PlayerProfile(string filename, FileHelpers.FileSource fileSource) { }

    public void SetName(string name) { }

    public bool Save() => false;
}

public class World
{
    public string m_name;
    public string m_seedName;
    public FileHelpers.FileSource m_fileSource;

    public World(string name, string seed)
    {
        m_name = name;
        m_seedName = seed;
    }

    public void SaveWorldFWLData(DateTime now) { }
}

public static class FileHelpers
{
    public enum FileSource
    {
        Local,
        Legacy
    }
}

// The network's object manager: here the one local peer's session.
public class ZDOMan
{
    public static ZDOMan instance;

    // The local peer's id; a ZDO it owns holds this.
    private static readonly long s_sessionID = 1L;

    public static long GetSessionID() => s_sessionID;

    public void ForceSendZDO(ZDOID id) { }

    public void ReleaseNearbyZDOS() { }
}

// The scenery src/Dev clears away; plain markers here.
public class TreeBase : MonoBehaviour { }

public class TreeLog : MonoBehaviour { }

public class Destructible : MonoBehaviour { }

public class MineRock : MonoBehaviour { }

public class MineRock5 : MonoBehaviour { }

public class Pickable : MonoBehaviour { }

// Effects (sounds, particles) played at a point; plain data here.
[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
    }
}
