// Plain stand-in for the game's own types: only the members that the plug-in calls or reads by
// reflection. The host sets their values; nothing here simulates the game.
using System.Collections.Generic;

public sealed class EnvSetup
{
    public string m_name;
}

public sealed class EnvironmentWeight
{
    public EnvSetup m_env;
    public float m_weight;
}

public sealed class BiomeEnvironments
{
    public Heightmap.Biome m_biome;
    public List<EnvironmentWeight> m_environments = new List<EnvironmentWeight>();
}

public sealed class EnvMan
{
    public static EnvMan instance;

    public float m_dayLengthSec = 1800f;
    public float m_environmentDuration = 666f;
    public List<BiomeEnvironments> m_biomes = new List<BiomeEnvironments>();

    public int m_day;
    public float m_dayFraction;
    public EnvSetup m_currentEnvironment;

    public EnvSetup GetCurrentEnvironment()
    {
        return m_currentEnvironment;
    }

    public int GetDay()
    {
        return m_day;
    }

    public float GetDayFraction()
    {
        return m_dayFraction;
    }
}

public static class Heightmap
{
    /// <summary>
    /// Only None and Meadows are defined here, while the game's biome enum has more members, each a
    /// separate bit flag, so no other biome can be named against this stub.
    /// </summary>
    public enum Biome
    {
        None = 0,
        Meadows = 1
    }
}

public sealed class Player
{
    public static Player m_localPlayer;

    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;

    public Heightmap.Biome GetCurrentBiome()
    {
        return m_biome;
    }
}

public enum PlayerStatType
{
    Deaths = 0
}

public sealed class PlayerStats
{
    public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
}

public sealed class PlayerProfile
{
    public PlayerStats m_playerStats = new PlayerStats();
}

public sealed class Game
{
    public static Game instance;

    public PlayerProfile m_playerProfile = new PlayerProfile();

    public PlayerProfile GetPlayerProfile()
    {
        return m_playerProfile;
    }
}

public sealed class Localization
{
    public static Localization instance { get; set; }

    public string m_selectedLanguage;

    public string GetSelectedLanguage()
    {
        return m_selectedLanguage;
    }
}
