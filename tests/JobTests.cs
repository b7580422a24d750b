// One test a job of ../shared/JOBS.md, run through the start's Host and its commands as the README's
// start runs them, then the rules that the jobs rest on. The plugin's state is static, so the tests
// run one at a time, each from an empty settings file and the start's world.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Elrivia.AdminHammer;
using Elrivia.BuffMeDaddy;
using Elrivia.BuffMeDaddy.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit builds a new instance for every test, so the constructor resets the shared state before
/// each test and Dispose tears the plugin down after it.
/// </summary>
public sealed class JobTests : IDisposable
{
    private const string Cfg = "BepInEx/config/elrivia.buffmedaddy.cfg";
    private Host _host;
    /// <summary>
    /// The Host, and with it the plugin, is made only on first use, so a test can write the
    /// settings file first and the plugin then loads it (Job13).
    /// </summary>
    private Host H => _host ??= new Host();

    /// <summary>
    /// In the reset, readonly fields are only emptied, and only when they hold a dictionary. Other
    /// non-constant fields become "" for strings, the default for value types and null otherwise.
    /// </summary>
    public JobTests()
    {
        // The plugin's statics back to how a first load finds them.
        foreach (var t in new[] { typeof(Buffs), typeof(BuffTab) })
            foreach (var f in t.GetFields(BindingFlags.Static | BindingFlags.NonPublic))
                if (f.IsInitOnly) (f.GetValue(null) as IDictionary)?.Clear();
                else if (!f.IsLiteral) f.SetValue(null, f.FieldType == typeof(string) ? "" : f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
        // The reset loop leaves _cat null, so the selected category is set back to the first one.
        typeof(BuffTab).GetField("_cat", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, Buffs.Categories[0]);
        AdminHammerApi.Target = "";
        // With no settings file, the plugin binds every setting from its defaults.
        if (File.Exists(Cfg)) File.Delete(Cfg);
        Host.MakeWorld();
    }

    /// <summary>
    /// Only a Host that was made has a plugin to destroy. Job1 clears _host after destroying it
    /// itself, so the plugin is not destroyed twice.
    /// </summary>
    public void Dispose() { if (_host != null) UnityEngine.Object.Destroy(_host.Plugin); }

    /// <summary>
    /// Returns what the last command showed, or "" when no command is given.
    /// </summary>
    private string Run(params string[] commands)
    {
        string shown = "";
        foreach (var c in commands) shown = H.Run(c);
        return shown;
    }
    /// <summary>
    /// Takes the hash from a StatusEffect named after the prefab, so the tests agree with whatever
    /// hash the game code computes.
    /// </summary>
    private static int Hash(string prefab) => new StatusEffect { name = prefab }.NameHash();
    /// <summary>
    /// Null when the local player does not have the effect.
    /// </summary>
    private static StatusEffect On(string prefab) => Player.m_localPlayer.GetSEMan().GetStatusEffect(Hash(prefab));
    /// <summary>
    /// The recorded text of an add-effect RPC sent to peer 2 for that prefab.
    /// </summary>
    private static string Call(string prefab) => $"RPC_AddStatusEffect to 2: {Hash(prefab)}, True, 0, 0, -1";
    private static int Sent => ZRoutedRpc.instance.Sent.Count;

    [Fact]
    public void Job1_LoadBindsSettingsAddsTabAndAnswersForAdminHammerUntilDestroyed()
    {
        // Both assemblies exist before the plugin loads, so its resolver has two candidates to
        // choose from.
        AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("AdminHammer-9"), AssemblyBuilderAccess.Run);
        AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("AdminHammer-10"), AssemblyBuilderAccess.Run);
        var plugin = H.Plugin;
        Assert.Contains("Unlimited = ", File.ReadAllText(Cfg));
        Assert.Contains("Profiles = ", File.ReadAllText(Cfg));
        Assert.True(AdminHammerApi.Tabs.Last().Name == "Buffs" && AdminHammerApi.Tabs.Last().Targets);
        // A request for AdminHammer is answered with AdminHammer-9, not AdminHammer-10.
        Assert.Equal("AdminHammer-9", Assembly.Load("AdminHammer, Version=1.0.0.0").GetName().Name);
        // A name that only begins with AdminHammer is not answered.
        Assert.Throws<FileNotFoundException>(() => Assembly.Load("AdminHammerTools"));
        UnityEngine.Object.Destroy(plugin);
        // Marks the plugin as gone so that Dispose does not destroy it again.
        _host = null;
        // Another version, since the runtime keeps what a request was answered with.
        Assert.Throws<FileNotFoundException>(() => Assembly.Load("AdminHammer, Version=2.0.0.0"));
    }

    [Fact]
    public void Job2_UpkeepKeepsUnlimitedEffectsAndResendsKeptOnesWhilePlayersAreOnline()
    {
        // Turns on Wet with no time limit for the local player, then keeps Haste topped up for
        // Alex.
        Run("click Ailments", "click Wet", "switch", "target Alex", "click Other", "switch");
        Assert.Equal(1, Sent);
        // One frame at 0.1 s runs the first upkeep pass.
        H.Frame(0.1f);
        // Re-adding Wet gives it a fresh timer, which upkeep must clear again.
        Player.m_localPlayer.GetSEMan().AddStatusEffect(Hash("Wet"));
        Run("wait 0.3");
        Assert.Equal(120, On("Wet").m_ttl);  // Update ran at 0.1 s, so not again before 0.6 s
        Run("wait 0.3");
        // By 0.6 s the next pass has set the timer to 0, which means no time limit.
        Assert.Equal(0, On("Wet").m_ttl);
        Run("wait 10");
        // Around 10 s, the kept Haste is sent to Alex a second time.
        Assert.Equal(Call("SE_Haste"), ZRoutedRpc.instance.Sent[1]);
        Run("leave Alex", "wait 20");
        // After Alex leaves, nothing more is sent, and his kept list is dropped.
        Assert.Equal(2, Sent);
        Assert.Empty(Buffs.Keep);
    }

    [Fact]
    public void KeptEffectsAreResentAtHalfTheirDurationWithin2To60Seconds()
    {
        // Keeps four effects for Alex. Skip(4) below leaves out the first four sends, so only
        // resends are timed.
        Run("target Alex", "click Forsaken powers", "click Storm Blessing", "switch", "click Other", "switch",
            "click Set & item effects", "switch", "click Ailments", "click Burning", "switch");
        var first = new Dictionary<string, float>();
        while (Time.unscaledTime < 61)
        {
            H.Frame(0.1f);
            // TryAdd keeps the time at which each call was first resent.
            foreach (var call in ZRoutedRpc.instance.Sent.Skip(4)) first.TryAdd(call, Time.unscaledTime);
        }
        // The resend comes at half the duration, clamped to 2–60 s. Haste resends at 10 s, Burning
        // at the 2 s floor, and Storm and troll armour at the 60 s ceiling. The extra 0.6 s allows
        // for the half-second upkeep step.
        Assert.InRange(first[Call("GP_Storm")], 60, 60.6);
        Assert.InRange(first[Call("SE_Haste")], 10, 10.6);
        Assert.InRange(first[Call("SetEffect_TrollArmor")], 60, 60.6);
        Assert.InRange(first[Call("Burning")], 2, 2.6);
    }

    [Fact]
    public void Job3_TheTabShowsSearchRailToolbarGridInspectorAndFooter()
    {
        // Each expected line must match a whole rendered line.
        var lines = H.Panel.Write().Split(Environment.NewLine);
        foreach (var line in new[] { "{Search buffs}", "Profiles", "Turn effects on to save a profile", "[> Meads 2]", "[Other 1]",
                     "Meads  2  Showing  your effects", "[> Frost Resistance Mead]  [Healing Mead]", "Potion_frostresist",
                     "State  Off", "[Give]  [Remove] (disabled)", "<Click> select  <Right click> turn on or off  A profile gives all of its effects at once  </> search" })
            Assert.Contains(line, lines);
        // Give turns the effect on, and switch adds the no-time-limit mark.
        Assert.Contains("[> Frost Resistance Mead ON ∞]", Run("click Give", "switch"));
    }

    [Fact]
    public void Job4_EveryEffectIsListedByNameWithItsCategory()
    {
        // Sorted by display name. Prefab names are split at underscores and capitals, as
        // SetEffect_TrollArmor becomes Set Effect Troll Armor.
        Assert.Equal(new[] { "Burning: Ailments", "Campfire Warmth: Food & rest", "Frost Resistance Mead: Meads", "GP Stone: Forsaken powers",
                "Haste: Other", "Healing Mead: Meads", "Rested: Food & rest", "Set Effect Troll Armor: Set & item effects",
                "Storm Blessing: Forsaken powers", "Wet: Ailments" },
            Buffs.All.Select(e => e.Name + ": " + e.Category));
    }

    [Fact]
    public void CategoriesAreTriedInOrderAndByTheGamesCategoryToo()
    {
        // Replaces the game's effect list so that only these six are categorised.
        ObjectDB.instance.m_StatusEffects.Clear();
        foreach (var (prefab, category) in new[] { ("Brew", "Mead"), ("GP_Frost", ""), ("SE_Cape", "Set"), ("WetFood", ""), ("Stew", "food"), ("SlowFall", "") })
            ObjectDB.instance.m_StatusEffects.Add(new StatusEffect { name = prefab, m_category = category });
        // The game's own category places Brew, SE_Cape and Stew, including the lowercase "food".
        // WetFood lands in Food & rest, not Ailments, which shows the order in which categories
        // are tried.
        Assert.Equal(new[] { "Brew: Meads", "GP Frost: Forsaken powers", "SE Cape: Set & item effects", "Slow Fall: Ailments",
                "Stew: Food & rest", "Wet Food: Food & rest" },
            Buffs.All.Select(e => e.Name + ": " + e.Category));
    }

    [Fact]
    public void Job5_ClickingACategoryShowsItSelectsItsFirstEffectAndEndsASearch()
    {
        var shown = Run("key /", "type mead", "click Forsaken powers");
        Assert.Contains("Forsaken powers  2  Showing  your effects", shown);
        Assert.Contains("[> GP Stone]  [Storm Blessing]", shown);
        // The search box is back to its empty placeholder, so the search ended.
        Assert.Contains("{Search buffs}", shown);
    }

    [Fact]
    public void Job6_SlashFocusesTheSearchWhichMatchesDisplayAndPrefabNames()
    {
        // The bar after the text marks the focused box.
        Assert.Contains("{Search buffs|}", Run("key /"));
        var shown = Run("type st");
        Assert.Contains("Results  5  Showing  your effects", shown);
        Assert.Contains("[> Frost Resistance Mead]  [GP Stone]  [Haste]", shown);
        // Healing Mead matches "ion" only through its prefab name Potion_health.
        Assert.Contains("Results  2", Run("click Meads", "key /", "type ion"));
        // Not while a profile name is being typed.
        Assert.Contains("{Profile name|}", Run("click Give", "click Save current as profile", "key /"));
    }

    [Fact]
    public void Job7_TheInspectorShowsTheSelectedEffectAndRepaintsEachSecond()
    {
        var shown = Run("click Food & rest", "click Rested");
        foreach (var line in new[] { "[Campfire Warmth]  [> Rested]", "Category  Food & rest", "Duration  480 s", "State  Off" })
            Assert.Contains(line, shown);
        // 1.2 s after giving, the inspector shows 479 of 480 s, so it repainted without a click.
        Assert.Contains("State  On, 479 s left", Run("click Give", "wait 1.2"));
        // An effect whose duration the game sets shows no number.
        Assert.Contains("Duration  Set by the game", Run("click Set & item effects"));
    }

    [Fact]
    public void Job8_GiveDoubleClickAndRightClickTurnAnEffectOn()
    {
        Assert.Contains("[> Frost Resistance Mead ON]", Run("click Give"));
        Assert.Equal("Frost Resistance Mead: on", AdminHammerApi.LastStatus);
        // A double-click turns Healing Mead on, and a right-click does the same for Storm
        // Blessing.
        Run("double Healing Mead", "click Forsaken powers", "right Storm Blessing");
        Assert.True(On("Potion_health") != null && On("GP_Storm") != null);
    }

    [Fact]
    public void Job9_RemoveRightClickAndRemoveAllTakeEffectsOff()
    {
        // Remove on an effect that is off reports that the button is disabled.
        Assert.Equal("\"Remove\" is disabled", Run("click Remove"));
        Run("click Give", "click Remove");
        Assert.Equal("Frost Resistance Mead: off", AdminHammerApi.LastStatus);
        // A right-click on an effect that is on turns it off.
        Run("double Healing Mead", "right Healing Mead");
        Assert.Null(On("Potion_health"));
        Run("double Frost Resistance Mead", "double Healing Mead", "click Remove all");
        Assert.Equal("Removed all effects", AdminHammerApi.LastStatus);
        Assert.Empty(Player.m_localPlayer.GetSEMan().GetStatusEffects());
    }

    [Fact]
    public void Job10_NoTimeLimitIsRememberedAndSwitchedOffGivesAFreshDuration()
    {
        // After 600 s the effect is still on, though its normal duration is 480 s.
        var shown = Run("click Food & rest", "click Rested", "click Give", "switch", "wait 600");
        Assert.Contains("Unlimited = Rested", File.ReadAllText(Cfg));
        Assert.Contains("[Campfire Warmth]  [> Rested ON ∞]", shown);
        Assert.Contains("State  On, no time limit", shown);
        // Switching the limit back on restarts the full 480 s and removes the prefab from
        // Unlimited.
        Assert.Contains("State  On, 480 s left", Run("switch"));
        Assert.Contains("Unlimited = " + Environment.NewLine, File.ReadAllText(Cfg));
    }

    [Fact]
    public void Job11_AnotherPlayerIsGivenAndToppedUpUntilRemovedAndAnOfflineOneGetsNothing()
    {
        var shown = Run("target Alex");
        Assert.Contains("Meads  2  Showing  effects for Alex", shown);
        Assert.Contains("Keep topping up while I'm online  [switch off]", shown);
        Run("click Give");
        // Giving to another player sends exactly one RPC and adds nothing locally.
        Assert.Equal(new[] { Call("Potion_frostresist") }, ZRoutedRpc.instance.Sent);
        Assert.Equal("Gave Frost Resistance Mead to Alex", AdminHammerApi.LastStatus);
        Assert.Contains("[> Frost Resistance Mead ∞]", Run("switch", "wait 61"));
        // The switch and one 60 s resend bring the count to three.
        Assert.Equal(3, Sent);
        Run("click Remove", "wait 61");
        // Remove also stops the top-up, so no more sends follow.
        Assert.Equal(3, Sent);
        Run("double Healing Mead", "switch", "click Remove all", "wait 61");
        // Giving Healing Mead is the fourth send. Remove all stops its top-up after one further
        // send.
        Assert.Equal(5, Sent);
        Run("target Nobody", "click Give");
        Assert.Equal("Nobody is not online", AdminHammerApi.LastStatus);
        // An offline target is sent nothing.
        Assert.Equal(5, Sent);
    }

    [Fact]
    public void Job12_TheEffectsThatAreOnAreSavedUnderANameOfAtMost24Characters()
    {
        // The button shows how many effects are on. Enter opens the name box.
        Assert.Contains("{Profile name|}", Run("click Give", "click Food & rest", "click Rested", "click Give", "switch",
            "click Save current as profile (2)", "enter"));
        Run("type My;Stats=", "enter");
        Assert.Equal("Saved My;Stats=: 2 effects", AdminHammerApi.LastStatus);
        // The stored format is name=prefab:flag, where 1 means no time limit. The ; and = are
        // stripped from the stored name, but the status shows the name as typed.
        Assert.Equal("MyStats=Potion_frostresist:0,Rested:1", Plugin.ProfilesCfg.Value);
        // Typing stops at 24 characters.
        Assert.Contains("{\"ABCDEFGHIJKLMNOPQRSTUVWX\"|}", Run("click Save current as profile", "type ABCDEFGHIJKLMNOPQRSTUVWXYZ"));
        Run("click Save", "click Save current as profile", "type mystats", "enter");
        // Saving "mystats" replaces "MyStats", so names are compared without case.
        Assert.Equal("ABCDEFGHIJKLMNOPQRSTUVWX=Potion_frostresist:0,Rested:1;mystats=Potion_frostresist:0,Rested:1", Plugin.ProfilesCfg.Value);
    }

    [Fact]
    public void Job13_AProfileTurnsItsEffectsOnOrGivesThemToTheTarget()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Cfg));
        // Missing has no matching effect, so only two of the three entries are applied.
        File.WriteAllText(Cfg, "[Buffs]\nProfiles = Stats=Rested:1,Wet:0,Missing:1\n");
        Run("click Stats");
        Assert.Equal("Stats: 2 effects on", AdminHammerApi.LastStatus);
        // Flag 1 gives no time limit (a timer of 0), and flag 0 gives the normal 120 s.
        Assert.True(On("Rested").m_ttl == 0 && On("Wet").m_ttl == 120);
        Run("target Alex", "click Stats");
        Assert.Equal("Gave Stats to Alex: 2 effects", AdminHammerApi.LastStatus);
        // Only the no-limit effect is kept for topping up Alex.
        Assert.Equal(new[] { Hash("Rested") }, Buffs.Keep.Single().Value);
        Assert.Contains(Call("Wet"), ZRoutedRpc.instance.Sent);
        int sent = Sent;
        Run("target Nobody", "click Stats");
        Assert.Equal("Nobody is not online", AdminHammerApi.LastStatus);
        Assert.Equal(sent, Sent);
    }

    [Fact]
    public void StoredProfilesSkipEntriesWithNoEqualsOrNameAndOnlyOneMeansOn()
    {
        // Loads the plugin so that ProfilesCfg is bound.
        _ = H;
        // "NoEq" has no equals sign and "=Wet:1" has no name, so both are skipped. Inside P, the
        // blank prefab is dropped, and only a trimmed 1 counts as on.
        Plugin.ProfilesCfg.Value = "NoEq;=Wet:1;P=Wet,Rested:1,Burning:yes, :1,Haste: 1 ";
        var p = Profiles.All.Single();
        Assert.Equal("P", p.Name);
        Assert.Equal(new[] { ("Wet", false), ("Rested", true), ("Burning", false), ("Haste", true) }, p.Fx);
    }

    [Fact]
    public void Job14_DeletingRemovesEveryProfileOfExactlyThatName()
    {
        _ = H;
        Plugin.ProfilesCfg.Value = "A=Wet:0;a=Wet:0;A=Rested:1";
        // Only one A is listed, with its count and delete button.
        Assert.Contains("[A 1]  [×]", Run("click Meads"));
        Run("click × 1");
        Assert.Equal("Deleted A", AdminHammerApi.LastStatus);
        // Both profiles named exactly A are gone, but the lowercase a stays.
        Assert.Equal("a=Wet:0", Plugin.ProfilesCfg.Value);
    }
}
