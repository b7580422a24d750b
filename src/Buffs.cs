/*
 * Builds a sorted, categorised catalogue of every status effect in ObjectDB and applies those
 * effects to the local player directly and to other players by routed RPC. Prefab names marked
 * unlimited are stored in the plugin's config string. They are enforced by zeroing the
 * time-to-live of matching active effects. Effects kept on other players live in Keep, keyed by
 * character. KeepOthers re-sends each of them on a per-effect timer held in _nextSend.
 * Plugin.Update calls KeepUnlimited and KeepOthers every half second, so both depend on that
 * polling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Elrivia.AdminHammer;
using UnityEngine;

namespace Elrivia.BuffMeDaddy {
    internal static class Buffs {
        /// <summary>
        /// One catalogue row: the prefab, its display name, its category from Classify, and the
        /// name hash used for every add, remove and RPC.
        /// </summary>
        internal sealed class Entry { public StatusEffect Se; public string Name, Category; public int Hash; }
        static List<Entry> _all;

        internal static List<Entry> All {
            get {
                // The list is cached only once it is non-empty, so a call made before ObjectDB has
                // effects returns an empty list and is retried on the next access.
                if (_all != null && _all.Count > 0) return _all;
                _all = new List<Entry>();
                if (ObjectDB.instance == null) return _all;
                foreach (var se in ObjectDB.instance.m_StatusEffects) {
                    if (se == null) continue;
                    string loc = string.IsNullOrEmpty(se.m_name) ? "" : Localization.instance.Localize(se.m_name);
                    // A localised name that is empty or starts with "[" is treated as
                    // untranslated, and the prefab name is split into words instead.
                    string name = string.IsNullOrEmpty(loc) || loc.StartsWith("[") ? Words(se.name) : loc;
                    _all.Add(new Entry { Se = se, Name = name, Hash = se.NameHash(), Category = Classify(se) });
                }
                _all = _all.OrderBy(e => e.Name).ToList();
                return _all;
            }
        }
        /// <summary>
        /// These match as substrings, not whole words, so any prefab name containing "hit" or
        /// "fall" counts as an ailment.
        /// </summary>
        static readonly string[] AilmentWords = { "wet", "burning", "poison", "frost", "lightning", "smoked", "tared", "encumbered",
                                                  "cold", "freezing", "slimed", "spirit", "staggered", "hit", "puke", "fall" };
        internal static readonly string[] Categories = { "Meads", "Forsaken powers", "Food & rest", "Set & item effects", "Ailments", "Other" };

        /// <summary>
        /// Checks run in order and the first match wins, so "Potion_frostresist" becomes Meads even
        /// though it contains the ailment word frost.
        /// </summary>
        static string Classify(StatusEffect se) {
            string n = se.name.ToLowerInvariant(), c = (se.m_category ?? "").ToLowerInvariant();
            if (n.StartsWith("potion_") || c.Contains("potion") || c.Contains("mead")) return "Meads";
            if (n.StartsWith("gp_")) return "Forsaken powers";
            if (n.StartsWith("seteffect_") || n.Contains("equip") || (n.StartsWith("se_") && c.Contains("set"))) return "Set & item effects";
            if (n.Contains("rested") || n.Contains("resting") || n.Contains("shelter") || n.Contains("campfire") || n.Contains("cozy")
                || n.Contains("food") || n.Contains("feast") || c.Contains("food")) return "Food & rest";
            if (AilmentWords.Any(w => n.Contains(w))) return "Ailments";
            return "Other";
        }

        /// <summary>
        /// Underscores become spaces, and a space is inserted before each capital that follows a
        /// lowercase letter, so "SetEffect_TrollArmor" becomes "Set Effect Troll Armor".
        /// </summary>
        static string Words(string s) {
            s = s.Replace('_', ' ');
            return Regex.Replace(s, "(?<=[a-z])([A-Z])", " $1").Trim();
        }

        static HashSet<string> _unlimited;
        /// <summary>
        /// Built lazily from the comma-separated config value, with each name trimmed and blanks
        /// dropped; later changes go through SetUnlimited, which writes the set back.
        /// </summary>
        static HashSet<string> Unlimited => _unlimited ?? (_unlimited = new HashSet<string>(Plugin.UnlimitedCfg.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0)));

        internal static bool IsUnlimited(Entry e) { return Unlimited.Contains(e.Se.name); }

        /// <summary>
        /// The set and config are updated first. When switching off, an active effect gets a finite
        /// time-to-live again: the prefab's duration is added to GetDuration, so 600 with 120
        /// reported gives 720. An effect whose prefab has no duration stays at 0.
        /// </summary>
        internal static void SetUnlimited(Entry e, bool on) {
            if (on) Unlimited.Add(e.Se.name); else Unlimited.Remove(e.Se.name);
            Plugin.UnlimitedCfg.Value = string.Join(",", Unlimited);
            var active = Active(e);
            if (!on && active != null)
                active.m_ttl = e.Se.m_ttl > 0f ? active.GetDuration() + e.Se.m_ttl : 0f;
            KeepUnlimited();
        }

        /// <summary>
        /// Active effects are instances whose names carry "(Clone)", which is stripped to match the
        /// prefab names in the set; a time-to-live of 0 is the value this code uses for no time
        /// limit.
        /// </summary>
        internal static void KeepUnlimited() {
            var p = Player.m_localPlayer;
            if (p == null || Unlimited.Count == 0) return;
            foreach (var se in p.GetSEMan().GetStatusEffects())
                if (se != null && se.m_ttl > 0f && Unlimited.Contains(se.name.Replace("(Clone)", "").Trim())) se.m_ttl = 0f;
        }

        // Keeping statuses on other players
        internal static readonly Dictionary<ZDOID, HashSet<int>> Keep = new Dictionary<ZDOID, HashSet<int>>();
        /// <summary>
        /// Earliest unscaled time at which each character and effect-hash pair may be sent again.
        /// </summary>
        static readonly Dictionary<(ZDOID who, int hash), float> _nextSend = new Dictionary<(ZDOID, int), float>();

        internal static List<ZNet.PlayerInfo> Others() {
            // Entries with no character, and the local player's own character, are left out.
            ZDOID me = Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
            return ZNet.instance == null ? new List<ZNet.PlayerInfo>()
                : ZNet.instance.GetPlayerList().Where(p => !p.m_characterID.IsNone() && p.m_characterID != me).ToList();
        }
        internal static void GiveTo(ZDOID who, Entry e) {
            // The RPC is routed to the user who owns the character, so the effect is added on that
            // player's machine.
            ZRoutedRpc.instance?.InvokeRoutedRPC(who.UserID, who, "RPC_AddStatusEffect", e.Hash, true, 0, 0f, -1);
        }
        internal static bool Kept(ZDOID who, Entry e) { return Keep.TryGetValue(who, out var s) && s.Contains(e.Hash); }
        internal static void SetKept(ZDOID who, Entry e, bool on) {
            if (!Keep.TryGetValue(who, out var s)) Keep[who] = s = new HashSet<int>();
            if (on) { s.Add(e.Hash); GiveTo(who, e); } else s.Remove(e.Hash);
            // Pushing the next send one interval ahead stops KeepOthers from repeating the add
            // that GiveTo just made; the entry is also written when switching off.
            _nextSend[(who, e.Hash)] = Time.unscaledTime + Interval(e.Hash);
        }
        /// <summary>
        /// Half the prefab duration, clamped to 2 to 60 seconds: 300 gives 60, 10 gives 5, and 3
        /// gives 2; unknown or unlimited effects give 60.
        /// </summary>
        static float Interval(int hash) {
            var se = ObjectDB.instance?.GetStatusEffect(hash);
            return se != null && se.m_ttl > 0f ? Mathf.Clamp(se.m_ttl * 0.5f, 2f, 60f) : 60f;
        }
        internal static void KeepOthers() {
            if (Keep.Count == 0 || ZNet.instance == null) return;
            var alive = new HashSet<ZDOID>(Others().Select(p => p.m_characterID));
            // Keys and hashes are copied to lists so entries can be removed while looping;
            // characters no longer in the player list are dropped along with all their kept
            // effects.
            foreach (var who in Keep.Keys.ToList()) {
                if (!alive.Contains(who)) { Keep.Remove(who); continue; }
                foreach (int hash in Keep[who].ToList()) {
                    // A pair with no scheduled time is sent at once.
                    if (_nextSend.TryGetValue((who, hash), out float t) && Time.unscaledTime < t) continue;
                    ZRoutedRpc.instance?.InvokeRoutedRPC(who.UserID, who, "RPC_AddStatusEffect", hash, true, 0, 0f, -1);
                    _nextSend[(who, hash)] = Time.unscaledTime + Interval(hash);
                }
            }
        }

        /// <summary>
        /// Null when there is no local player or the effect is not active on it.
        /// </summary>
        internal static StatusEffect Active(Entry e) {
            return Player.m_localPlayer?.GetSEMan().GetStatusEffect(e.Hash);
        }

        internal static void Give(Entry e) {
            var p = Player.m_localPlayer;
            if (p == null) return;
            p.GetSEMan().AddStatusEffect(e.Hash, true);
            // Applied at once so an unlimited effect is not left counting down until the next
            // Update tick.
            KeepUnlimited();
            AdminHammerApi.Status(e.Name + ": on" + (IsUnlimited(e) ? ", no time limit" : ""));
        }

        internal static void Remove(Entry e) {
            var p = Player.m_localPlayer;
            if (p == null) return;
            p.GetSEMan().RemoveStatusEffect(e.Hash);
            AdminHammerApi.Status(e.Name + ": off");
        }
    }
}
