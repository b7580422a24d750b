// The start. It does the hosts' part around the plugin, on the stand-ins in stubs/: the game's
// world, BepInEx's loading and frames, and AdminHammer's panel with the Buffs tab open. It reads
// the commands listed in the README from standard input and writes the tab out after each.
using System;
using System.Globalization;
using Elrivia.AdminHammer;
using UnityEngine;

namespace Elrivia.BuffMeDaddy.Example
{
    public sealed class Host
    {
        public static readonly ZDOID Me = new ZDOID(1, 1);
        public readonly Plugin Plugin;
        public readonly Panel Panel;

        /// <summary>The game's part: effects of all six categories, you, and two other players online.</summary>
        public static void MakeWorld()
        {
            Time.unscaledTime = 0;
            ObjectDB.instance = new ObjectDB();
            Localization.instance = new Localization();
            foreach (var (prefab, token, text, ttl) in new[]
            {
                ("Potion_frostresist", "$se_frostres", "Frost Resistance Mead", 600f),
                ("Potion_health", "$se_health", "Healing Mead", 10f),
                ("GP_Storm", "$se_storm", "Storm Blessing", 300f),
                ("GP_Stone", "", null, 300f),
                ("SetEffect_TrollArmor", "", null, 0f),
                ("Rested", "$se_rested", "Rested", 480f),
                ("CampfireWarmth", "$se_warmth", null, 60f),
                ("Wet", "$se_wet", "Wet", 120f),
                ("Burning", "$se_burning", "Burning", 3f),
                ("SE_Haste", "$se_haste", "Haste", 20f),
            })
            {
                ObjectDB.instance.m_StatusEffects.Add(new StatusEffect { name = prefab, m_name = token, m_ttl = ttl });
                if (text != null) Localization.instance.Table[token.Substring(1)] = text;
            }
            Player.m_localPlayer = new Player(Me);
            ZNet.instance = new ZNet();
            ZNet.instance.Players.Add(new ZNet.PlayerInfo { m_name = "Admin", m_characterID = Me });
            ZNet.instance.Players.Add(new ZNet.PlayerInfo { m_name = "Alex", m_characterID = new ZDOID(2, 1) });
            ZNet.instance.Players.Add(new ZNet.PlayerInfo { m_name = "Sam", m_characterID = new ZDOID(3, 1) });
            ZRoutedRpc.instance = new ZRoutedRpc();
        }

        /// <summary>BepInEx adds the plugin to its manager object, which wakes it; then AdminHammer opens the tab.</summary>
        public Host()
        {
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            Panel = new Panel("Buffs");
        }

        /// <summary>One frame: time passes, Unity calls Update, AdminHammer ticks the open tab.</summary>
        public void Frame(float seconds)
        {
            Time.unscaledTime += seconds;
            Plugin.SendMessage("Update");
            Panel.Tick();
            Input.Pressed.Clear();
        }

        /// <summary>Runs one command; returns the tab as it shows after it, or one line on a mistake.</summary>
        public string Run(string line)
        {
            var words = line.Trim().Split(' ', 2);
            string arg = words.Length > 1 ? words[1].Trim() : "";
            // A last word that is a number picks the Nth match, unless the whole text shows.
            (string, int) Nth()
            {
                int sp = arg.LastIndexOf(' ');
                return sp > 0 && int.TryParse(arg.Substring(sp + 1), out int n) && Panel.Count(arg) == 0 ? (arg.Substring(0, sp), n) : (arg, 1);
            }
            try
            {
                switch (words[0])
                {
                    case "click": { var (text, n) = Nth(); Panel.Click(text, n); break; }
                    case "double": { var (text, n) = Nth(); Panel.Double(text, n); break; }
                    case "right": { var (text, n) = Nth(); Panel.Right(text, n); break; }
                    case "switch": Panel.Flip(arg.Length > 0 ? int.Parse(arg) : 1); break;
                    case "type": Panel.Type(arg); break;
                    case "enter": Panel.Enter(); break;
                    case "key":
                        if (arg != "/") return "Unknown key: " + arg;
                        Input.Pressed.Add(KeyCode.Slash);
                        Frame(0.1f);
                        break;
                    case "target": AdminHammerApi.Target = arg; break;
                    case "leave":
                        if (ZNet.instance.Players.RemoveAll(p => p.m_name == arg) == 0) return arg + " is not online";
                        break;
                    case "wait":
                        for (int i = (int)Math.Round(double.Parse(arg, CultureInfo.InvariantCulture) * 10); i > 0; i--) Frame(0.1f);
                        break;
                    default: return "Unknown command: " + line.Trim();
                }
            }
            catch (Exception e) when (e is InvalidOperationException || e is FormatException)
            {
                return e.Message;
            }
            return Panel.Write();
        }

        public static void Main()
        {
            MakeWorld();
            var host = new Host();
            Console.WriteLine(host.Panel.Write());
            for (string line; (line = Console.ReadLine()) != null && line.Trim() != "quit";)
            {
                if (line.Trim().Length == 0) continue;
                if (Console.IsInputRedirected) Console.WriteLine("> " + line.Trim());
                Console.WriteLine(host.Run(line));
            }
            UnityEngine.Object.Destroy(host.Plugin);
        }
    }
}
