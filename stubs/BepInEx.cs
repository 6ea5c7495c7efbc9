// Stand-in for the host: BepInEx, the plug-in loader. Its settings file, log, paths and a
// chainloader that starts the plug-ins it is given. Not BepInEx itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }

        /// <summary>The stand-in loads only what it is given, so it checks no dependency.</summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        /// <summary>The stand-in is the only process, so it checks none.</summary>
        public BepInProcess(string ProcessName)
        {
        }
    }

    public static class Paths
    {
        /// <summary>The game folder; BepInEx sits inside it.</summary>
        public static string GameRootPath { get; set; } = "game";

        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Creates each [BepInPlugin] class of the assemblies on its own game object.</summary>
        public static List<BaseUnityPlugin> Start(params Assembly[] assemblies)
        {
            // BepInEx's Chainloader.Start takes no arguments, finds plug-ins in its plugins folder
            // and orders them by dependency. This stub instead creates every attributed class in
            // the given assemblies, in type order.
            var plugins = new List<BaseUnityPlugin>();
            foreach (Type type in assemblies.SelectMany(a => a.GetTypes()))
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                plugins.Add((BaseUnityPlugin)new GameObject(info.Name).AddComponent(type));
            }
            return plugins;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string m_source;

        public ManualLogSource(string source) => m_source = source;

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        /// <summary>Prints the line and appends it to BepInEx/LogOutput.log.</summary>
        private void Log(string level, object data)
        {
            string line = $"[{level,-7}:{m_source}] {data}";
            System.Console.WriteLine(line);
            Directory.CreateDirectory(Paths.BepInExRootPath);
            File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T m_min;
        private readonly T m_max;

        /// <summary>
        /// This stub accepts a minimum that is not below the maximum; BepInEx's
        /// AcceptableValueRange throws ArgumentException for that.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            m_min = minValue;
            m_max = maxValue;
        }

        public override object Clamp(object value) =>
            m_min.CompareTo(value) > 0 ? m_min : m_max.CompareTo(value) < 0 ? m_max : value;

        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigFile.Write(m_min)} to {ConfigFile.Write(m_max)}";
    }

    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal ConfigDescription Description;
        internal object DefaultValue;

        internal abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile m_file;
        private T m_value;

        internal ConfigEntry(ConfigFile file) => m_file = file;

        /// <summary>Kept inside its acceptable values; saved at once when the file says so.</summary>
        public T Value
        {
            get => m_value;
            set
            {
                // This stub saves on every set, even when the value is unchanged. BepInEx returns
                // early when the clamped value equals the current one, so it neither saves nor
                // raises SettingChanged.
                m_value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                if (m_file.SaveOnConfigSet) m_file.Save();
            }
        }

        internal override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>The usual <c>[section]</c> / <c>key = value</c> file, read when made and written on Save.</summary>
    public class ConfigFile
    {
        private readonly string m_path;
        private readonly BepInPlugin m_owner;
        private readonly Dictionary<(string, string), string> m_read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            m_path = configPath;
            m_owner = ownerMetadata;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.IndexOf('=') is int at && at > 0)
                    m_read[(section, line.Substring(0, at).Trim())] = line.Substring(at + 1).Trim();
            }
        }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The entry, holding what the file says for it, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key twice adds a second entry in this stub, whereas
            // BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T>(this) { Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue };
            m_entries.Add(entry);
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            entry.Value = defaultValue;
            if (m_read.TryGetValue((section, key), out string text))
            {
                try { entry.Value = (T)Read(text, typeof(T)); }
                catch (FormatException) { }
                catch (ArgumentException) { }
            }
            SaveOnConfigSet = save;
            if (save) Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            text.AppendLine($"## Settings file was created by plugin {m_owner.Name} v{m_owner.Version}");
            text.AppendLine($"## Plugin GUID: {m_owner.GUID}");
            // Keys read from the file but never bound are dropped when this stub saves; BepInEx
            // keeps such orphaned entries and writes them back.
            foreach (IGrouping<string, ConfigEntryBase> section in m_entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine().AppendLine($"[{section.Key}]");
                foreach (ConfigEntryBase entry in section)
                {
                    text.AppendLine().AppendLine("## " + entry.Description.Description);
                    text.AppendLine($"# Setting type: {entry.DefaultValue.GetType().Name}");
                    text.AppendLine($"# Default value: {Write(entry.DefaultValue)}");
                    if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.AppendLine($"{entry.Key} = {Write(entry.BoxedValue)}");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            File.WriteAllText(m_path, text.ToString());
        }

        internal static string Write(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        private static object Read(string text, Type type) =>
            type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
