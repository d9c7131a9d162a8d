// Stand-in for the game's services and stations: the network clock, world keys, words and their
// languages, the minimap's icons, the audio manager, crafting stations and their effects.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Audio;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    // Seconds of game time; the host moves it.
    public double m_netTime;

    public double GetTimeSeconds() => m_netTime;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

public class Localization
{
    public static Localization instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    private string m_language;

    public void SetLanguage(string language) => SetupLanguage(language);

    /// <summary>Loads the English words, whatever the language, and remembers the language.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLanguage(string language)
    {
        m_language = language;
        m_words.Clear();
        foreach (KeyValuePair<string, string> word in World.EnglishWords) m_words[word.Key] = word.Value;
    }

    public string GetSelectedLanguage() => m_language;

    public void AddWord(string key, string value) => m_words[key] = value;

    /// <summary>Replaces each $key by its word, or by [key] when there is none.</summary>
    public string Localize(string text)
        => Regex.Replace(text, @"\$(\w+)", match => m_words.TryGetValue(match.Groups[1].Value, out string word) ? word : "[" + match.Groups[1].Value + "]");

    /// <summary>Also puts each localized word in for $1, $2, ….</summary>
    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = words.Length - 1; i >= 0; i--) result = result.Replace("$" + (i + 1), Localize(words[i]));
        return result;
    }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public List<LocationSpriteData> m_locationIcons = new List<LocationSpriteData>();

    public class LocationSpriteData
    {
        public string m_name;
        public Sprite m_icon;
    }
}

public class MessageHud
{
    public enum MessageType
    {
        Center
    }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixerGroup m_guiMixer;
}

public class CraftingStation : MonoBehaviour
{
    public string m_name;
    public bool m_upgrader;
    public int m_level = 1;
    public EffectList m_craftItemDoneFailEffects = new EffectList();

    public int GetLevel(bool checkExtensions = true) => m_level;

    /// <summary>Usable by a player who stands at it.</summary>
    public bool CheckUsable(Player player, bool showMessage) => player.GetCurrentCraftingStation() == this;
}

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    /// <summary>Makes an active copy of each effect prefab at the position and returns them.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        return m_effectPrefabs.Select(prefab =>
        {
            GameObject effect = Object.Instantiate(prefab, baseParent);
            effect.transform.position = basePos;
            effect.SetActive(true);
            return effect;
        }).ToArray();
    }
}

public interface IProjectile
{
}

public class Projectile : MonoBehaviour, IProjectile
{
}
