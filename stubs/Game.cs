// Stand-in for the game's own types that the plugin uses, in the global namespace as the game has
// them. The game can't be had or run here: the host (the start, or a test) fills its world, its
// clock is Unity's stand-in Time, and its network delivers nothing but prints and keeps each call.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public float m_ttl;
    public Sprite m_icon;
    private float _start;

    /// <summary>From the prefab name, so an active copy ("Name(Clone)") has the same hash.</summary>
    public int NameHash()
    {
        unchecked
        {
            int h = 17;
            foreach (char c in name.Replace("(Clone)", "")) h = h * 31 + c;
            return h;
        }
    }

    public float GetDuration() => Time.unscaledTime - _start;
    public float GetRemaningTime() => m_ttl - GetDuration();
    internal void ResetTime() { _start = Time.unscaledTime; }

    internal StatusEffect Copy()
    {
        var copy = (StatusEffect)MemberwiseClone();
        copy.name = name + "(Clone)";
        copy.ResetTime();
        return copy;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(se => se.NameHash() == nameHash);
}

public class Localization
{
    public static Localization instance;
    /// <summary>Token (without its "$") to text; the host fills it.</summary>
    public readonly Dictionary<string, string> Table = new Dictionary<string, string>();

    /// <summary>A "$token" that the table lacks comes back as "[token]".</summary>
    public string Localize(string text)
    {
        if (!text.StartsWith("$")) return text;
        string token = text.Substring(1);
        return Table.TryGetValue(token, out var s) ? s : "[" + token + "]";
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    private readonly SEMan _seman = new SEMan();
    private readonly ZDOID _id;
    public Player(ZDOID id) { _id = id; }
    public SEMan GetSEMan() => _seman;
    public ZDOID GetZDOID() => _id;
}

/// <summary>The effects that are on a character.</summary>
public class SEMan
{
    private readonly List<StatusEffect> _effects = new List<StatusEffect>();

    /// <summary>Adds a copy of ObjectDB's effect; one that is on already restarts its time when resetTime is set.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false)
    {
        var on = GetStatusEffect(nameHash);
        if (on != null)
        {
            if (resetTime) on.ResetTime();
            return on;
        }
        on = ObjectDB.instance?.GetStatusEffect(nameHash)?.Copy();
        if (on != null) _effects.Add(on);
        return on;
    }

    public StatusEffect GetStatusEffect(int nameHash) => GetStatusEffects().FirstOrDefault(se => se.NameHash() == nameHash);

    /// <summary>An effect whose time limit has run out is gone.</summary>
    public List<StatusEffect> GetStatusEffects()
    {
        _effects.RemoveAll(se => se.m_ttl > 0f && se.GetDuration() > se.m_ttl);
        return _effects;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => _effects.RemoveAll(se => se.NameHash() == nameHash) > 0;
}

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0, 0);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID z && Equals(z);
    public override int GetHashCode() => (UserID, ID).GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public class ZNet
{
    public static ZNet instance;
    public struct PlayerInfo { public string m_name; public ZDOID m_characterID; }
    /// <summary>The players online, yourself among them; the host adds and removes them.</summary>
    public readonly List<PlayerInfo> Players = new List<PlayerInfo>();
    public List<PlayerInfo> GetPlayerList() => Players.ToList();
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    /// <summary>Every call made, as printed, so that a test can read what was sent.</summary>
    public readonly List<string> Sent = new List<string>();

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        string call = $"{methodName} to {targetPeerID}: {string.Join(", ", parameters)}";
        Sent.Add(call);
        Console.WriteLine("Sent " + call);
    }
}
