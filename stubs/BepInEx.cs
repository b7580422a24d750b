// Stand-in for BepInEx, the plugin loader that starts the plugin inside the game: the attributes,
// the plugin base class, its settings file and its log, as far as the plugin and the start use them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            // The path here is relative to the working directory, while BepInEx puts the file in
            // its config folder under the game's directory.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>The plain cfg file: "[Section]", then "## description" and "Key = Value" for each setting.</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, string Description, Func<object> Value)> _bound =
            new List<(string, string, string, Func<object>)>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) _read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>The value starts as the file holds it, else as the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice makes a second entry and writes that setting
            // twice in this stub, while BepInEx hands back the entry it already has.
            var entry = new ConfigEntry<T>(this, _read.TryGetValue(section + "." + key, out var s)
                ? (T)Convert.ChangeType(s, typeof(T)) : defaultValue);
            _bound.Add((section, key, description, () => entry.Value));
            Save();
            return entry;
        }

        internal void Save()
        {
            var sb = new StringBuilder();
            foreach (var section in _bound.GroupBy(b => b.Section))
            {
                sb.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                // Each setting gets only its description and value here, while BepInEx also writes
                // the setting's type and default value.
                foreach (var b in section) sb.AppendLine("## " + b.Description).AppendLine(b.Key + " = " + b.Value()).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private T _value;
        internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; }

        /// <summary>Setting it writes the file again.</summary>
        public T Value { get => _value; set { _value = value; _file.Save(); } }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) { Console.WriteLine($"[Info   :{SourceName}] {data}"); }
        public void LogWarning(object data) { Console.WriteLine($"[Warning:{SourceName}] {data}"); }
    }
}
