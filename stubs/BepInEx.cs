/*
 * Stand-in for the BepInEx plug-in loader, which runs only inside the game. BaseUnityPlugin gives a
 * Logger that keeps its lines in Logger.Lines and a Config backed by a plain .cfg file under
 * Paths.ConfigPath; values read from the file are clamped to their AcceptableValueRange.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>
    /// Unlike BepInEx, where the loader sets this under its own root folder, it can be set freely
    /// here and defaults to a path relative to the working folder.
    /// </summary>
    public static class Paths { public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config"); }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin() {
            // A plug-in class without BepInPlugin falls back to its type name in this stub, while
            // BepInEx throws when such a plug-in is created.
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (info?.GUID ?? GetType().Name) + ".cfg"));
        }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; } public string Name { get; } public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; } public DependencyFlags Flags { get; }
    }

    public class PluginInfo { public BepInPlugin Metadata { get; set; } }
}

namespace BepInEx.Bootstrap
{
    /// <summary>The plug-ins already loaded, by id; the example and the tests fill it.</summary>
    public static class Chainloader { public static Dictionary<string, PluginInfo> PluginInfos { get; } = new(); }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line logged by any source, as "[Level] text".</summary>
        public static List<string> Lines { get; } = new();
        /// <summary>
        /// The name is ignored in this stub, whereas BepInEx keeps it as the source name shown with
        /// each line.
        /// </summary>
        public ManualLogSource(string name) { }
        void Log(string level, object data) { var line = $"[{level}] {data}"; Lines.Add(line); }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Unlike BepInEx, which rejects a minimum that is not below the maximum, this stub makes
        /// no check.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; } public T MaxValue { get; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; } public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key; internal ConfigDescription Description; internal Type Type;
        internal abstract object Boxed { get; set; }
        internal string Text => Boxed is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : Boxed.ToString();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        /// <summary>
        /// Setting a value only clamps it here; BepInEx also raises SettingChanged and, by default,
        /// saves the file.
        /// </summary>
        public T Value { get => value; set => this.value = (T)(Description.AcceptableValues?.Clamp(value) ?? value); }
        internal override object Boxed { get => value; set => Value = (T)value; }
    }

    /// <summary>A settings file: [Section] headers, "## description" comments and "Key = value" lines.</summary>
    public class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new();
        Dictionary<(string, string), string> read = new();
        public ConfigFile(string path) { ConfigFilePath = path; Load(); }
        public string ConfigFilePath { get; }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description) {
            if (entries.TryGetValue((section, key), out var had)) return (ConfigEntry<T>)had;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description ?? new ConfigDescription(""), Type = typeof(T) };
            entry.Value = defaultValue;
            if (read.TryGetValue((section, key), out var text)) Parse(entry, text);
            entries[(section, key)] = entry; Save();
            return entry;
        }
        /// <summary>Reads the file again and sets every bound entry from it.</summary>
        public void Reload() { Load(); foreach (var (id, entry) in entries) if (read.TryGetValue(id, out var text)) Parse(entry, text); }
        public void Save() {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            var lines = new List<string>();
            foreach (var section in entries.Values.GroupBy(e => e.Section)) {
                lines.Add($"[{section.Key}]"); lines.Add("");
                foreach (var e in section) {
                    // Only the description lines and the value are written, while BepInEx also
                    // writes a file header and each setting's type and default value.
                    lines.AddRange(e.Description.Description.Split('\n').Select(d => "## " + d));
                    lines.Add($"{e.Key} = {e.Text}"); lines.Add("");
                }
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
        void Load() {
            read = new();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath)) {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.Contains('=')) { var at = line.IndexOf('='); read[(section, line[..at].Trim())] = line[(at + 1)..].Trim(); }
            }
        }
        static void Parse(ConfigEntryBase entry, string text) {
            // A value that fails to parse is dropped silently here, while BepInEx logs a warning.
            try { entry.Boxed = entry.Type.IsEnum ? Enum.Parse(entry.Type, text, true) : Convert.ChangeType(text, entry.Type, CultureInfo.InvariantCulture); }
            catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException or InvalidCastException) { }
        }
    }
}
