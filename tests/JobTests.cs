// One test a job of ../shared/JOBS.md, run through the start's Host and its commands as the README's
// start runs them, then the rules that the jobs rest on. The plugin's state is static, so the tests
// run one at a time, each from an empty settings file and the start's world.
using System;
using System.Collections;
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

public sealed class JobTests : IDisposable
{
    private const string Cfg = "BepInEx/config/elrivia.buffmedaddy.cfg";
    private Host _host;
    private Host H => _host ??= new Host();

    public JobTests()
    {
        foreach (var t in new[] { typeof(Buffs), typeof(BuffTab) })
            foreach (var f in t.GetFields(BindingFlags.Static | BindingFlags.NonPublic))
                if (f.IsInitOnly) (f.GetValue(null) as IDictionary)?.Clear();
                else if (!f.IsLiteral) f.SetValue(null, f.FieldType == typeof(string) ? "" : f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
        typeof(BuffTab).GetField("_cat", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, Buffs.Categories[0]);
        AdminHammerApi.Target = "";
        if (File.Exists(Cfg)) File.Delete(Cfg);
        Host.MakeWorld();
    }

    public void Dispose() { if (_host != null) UnityEngine.Object.Destroy(_host.Plugin); }

    private string Run(params string[] commands) => commands.Select(H.Run).Last();
    private static int Hash(string prefab) => new StatusEffect { name = prefab }.NameHash();
    private static StatusEffect On(string prefab) => Player.m_localPlayer.GetSEMan().GetStatusEffect(Hash(prefab));
    private static string Call(string prefab) => $"RPC_AddStatusEffect to 2: {Hash(prefab)}, True, 0, 0, -1";
    private static int Sent => ZRoutedRpc.instance.Sent.Count;

    [Fact]
    public void Job1_LoadBindsSettingsAddsTabAndAnswersForAdminHammerUntilDestroyed()
    {
        AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("AdminHammer-9"), AssemblyBuilderAccess.Run);
        AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("AdminHammer-10"), AssemblyBuilderAccess.Run);
        var plugin = H.Plugin;
        Assert.Contains("Unlimited = ", File.ReadAllText(Cfg));
        Assert.Contains("Profiles = ", File.ReadAllText(Cfg));
        Assert.True(AdminHammerApi.Tabs.Last().Name == "Buffs" && AdminHammerApi.Tabs.Last().Targets);
        Assert.Equal("AdminHammer-9", Assembly.Load("AdminHammer, Version=1.0.0.0").GetName().Name);
        Assert.Throws<FileNotFoundException>(() => Assembly.Load("AdminHammerTools"));
        UnityEngine.Object.Destroy(plugin);
        _host = null;
        // Another version, since the runtime keeps what a request was answered with.
        Assert.Throws<FileNotFoundException>(() => Assembly.Load("AdminHammer, Version=2.0.0.0"));
    }
}
