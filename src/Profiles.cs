/*
 * Keeps named effect presets in one config string. All parses that string again on each read, and
 * Save and Delete rebuild it whole through Write. Entries are split on ';', a name is split from
 * its effects by '=', effects by ',', and each effect's flag by ':'. Save and Delete both reread
 * through All before writing, so no parsed copy is held between calls.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Elrivia.BuffMeDaddy;

// Named build presets, stored as one cfg string:
//   "Stats=Fire Arrows:1,Vitality:1;Survive=Fireproof:0,Wetness:1"
internal static class Profiles
{
    internal sealed class Profile
    {
        public string Name;
        public List<(string Name, bool Unlimited)> Fx = new List<(string, bool)>();
    }

    internal static List<Profile> All
    {
        get
        {
            List<Profile> list = new List<Profile>();
            foreach (var entry in Plugin.ProfilesCfg.Value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = entry.IndexOf('=');
                // An entry with no '=', or one that starts with '=', is skipped.
                if (eq <= 0) continue;
                Profile p = new Profile { Name = entry.Substring(0, eq).Trim() };
                foreach (var kv in entry.Substring(eq + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = kv.Split(':');
                    // An effect is kept with no time limit only when its value is exactly "1"; a
                    // missing value means it has one.
                    if (parts[0].Trim().Length > 0)
                        p.Fx.Add((parts[0].Trim(), parts.Length > 1 && parts[1].Trim() == "1"));
                }
                list.Add(p);
            }
            return list;
        }
    }

    internal static void Save(string name, List<(string Name, bool Unlimited)> fx)
    {
        // Strips the four separator characters so the name cannot split the stored string; "A;B"
        // becomes "AB".
        name = new string(name.Where(c => c != ';' && c != '=' && c != ',' && c != ':').ToArray()).Trim();
        if (name.Length == 0) return;
        // Any stored profile with the same name, ignoring case, is dropped so Save replaces it,
        // and the new one goes last.
        List<Profile> list = All.Where(p => !string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
        list.Add(new Profile { Name = name, Fx = fx });
        Write(list);
    }

    internal static void Delete(Profile p)
    {
        // Matches names exactly and case-sensitively, and drops every profile with that name.
        Write(All.Where(x => x.Name != p.Name).ToList());
    }

    private static void Write(List<Profile> list)
    {
        // Flags are written as "1" or "0", which All reads back as true and false.
        Plugin.ProfilesCfg.Value = string.Join(";", list.Select(p =>
            p.Name + "=" + string.Join(",", p.Fx.Select(f => f.Name + ":" + (f.Unlimited ? "1" : "0")))));
    }
}
