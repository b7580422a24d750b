/*
 * BepInEx entry point that binds the logger, registers an assembly resolver for AdminHammer,
 * creates the two config entries and adds the Buffs tab with BuffTab's callbacks. Update then
 * polls every half second of unscaled time to keep unlimited effects and effects kept on other
 * players alive.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Elrivia.AdminHammer;
using UnityEngine;

namespace Elrivia.BuffMeDaddy {
    [BepInPlugin(Guid, "BuffMeDaddy", "1.1.0")]
    [BepInDependency("elrivia.adminhammer", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin {
        public const string Guid = "elrivia.buffmedaddy";
        internal static ConfigEntry<string> UnlimitedCfg, ProfilesCfg;
        float _next;

        void Awake() {
            Log.Bind(Logger);
            // Registered before Setup runs, since only Setup refers to AdminHammer types and their
            // assembly is loaded when that method is compiled.
            AppDomain.CurrentDomain.AssemblyResolve += NewestAdminHammer;
            Setup();
        }
        /// <summary>
        /// Answers a failed load of "AdminHammer" with the already-loaded assembly whose name
        /// starts with "AdminHammer-" and sorts last, or null if none is loaded.
        /// </summary>
        static Assembly NewestAdminHammer(object sender, ResolveEventArgs e) {
            if (new AssemblyName(e.Name).Name != "AdminHammer") return null;
            return AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name.StartsWith("AdminHammer-"))
                .OrderByDescending(a => a.GetName().Name).FirstOrDefault();
        }
        void OnDestroy() { AppDomain.CurrentDomain.AssemblyResolve -= NewestAdminHammer; }

        void Setup() {
            // Profiles are stored as Name=effect:1,effect:0 entries separated by semicolons, where
            // 1 marks an effect with no time limit.
            UnlimitedCfg = Config.Bind("Buffs", "Unlimited", "", "Status effects (prefab names, comma separated) whose time limit is removed. Set from the Buffs tab.");
            ProfilesCfg = Config.Bind("Buffs", "Profiles", "", "Saved buff profiles (made from the Buffs tab): Name=effect:1,effect:0;... where 1 = no time limit.");

            AdminHammerApi.AddTab(new AdminHammerApi.Tab {
                Name = "Buffs", Targets = true,
                Build = BuffTab.Build, Show = BuffTab.Show, Tick = BuffTab.Tick, Footer = BuffTab.Footer,
            });
        }

        void Update() {
            // Unscaled time keeps the half-second cadence even when the game's time scale is
            // changed or paused.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.5f;
            Buffs.KeepUnlimited();
            Buffs.KeepOthers();
        }
    }
}
