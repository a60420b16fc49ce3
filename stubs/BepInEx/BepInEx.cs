// Stand-in for the BepInEx mod loader: the plug-in base class and attributes, the log, the config file
// (BepInEx/config/<GUID>.cfg under the working folder) and the Chainloader that starts a plug-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped in this stub; the BepInEx attribute keeps it as a
        /// Version property parsed from this string.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are dropped here; BepInEx stores DependencyGUID and Flags, and its
        /// chainloader uses them to order plug-ins and to skip those whose hard dependencies are
        /// missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"), true);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads the plug-in assembly at the path and starts each plug-in in it on the
        /// loader's manager object, as the mod loader does.</summary>
        public static List<BaseUnityPlugin> Load(string path)
        {
            if (!ManagerObject)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            var started = new List<BaseUnityPlugin>();
            foreach (Type t in Assembly.LoadFrom(path).GetTypes())
                if (typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                    started.Add((BaseUnityPlugin)ManagerObject.AddComponent(t));
            return started;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>
        /// Log lines go straight to the console here; in BepInEx a log source hands its entries to
        /// the registered log listeners instead.
        /// </summary>
        public void LogInfo(object data) { Console.WriteLine("[Info: " + SourceName + "] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning: " + SourceName + "] " + data); }
        public void LogError(object data) { Console.WriteLine("[Error: " + SourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            return MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        public T[] AcceptableValues { get; }
        public override object Clamp(object value) { return AcceptableValues.Contains((T)value) ? value : AcceptableValues[0]; }
        public override string ToDescriptionString()
        {
            return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => ConfigFile.Write(v)));
        }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped in this stub; BepInEx keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public T Value
        {
            get { return value; }
            set
            {
                AcceptableValueBase range = Description.AcceptableValues;
                this.value = range == null ? value : (T)range.Clamp(value);
                // Every assignment rewrites the file here and raises no change event; BepInEx
                // saves only while SaveOnConfigSet is on, and it raises SettingChanged.
                File.Save();
            }
        }
        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    /// <summary>The plug-in's settings, read from and written to its .cfg file: sections, "##"
    /// descriptions and "Key = Value" lines. Values are kept inside their acceptable range or list.</summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        /// <summary>
        /// saveOnInit is ignored, so a missing file is only written on the first Bind; in BepInEx a
        /// true value saves the file at once.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    read[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var e = new ConfigEntry<T> { File = this, Section = section, Key = key, Description = description ?? new ConfigDescription(""), DefaultValue = defaultValue };
            entries.Add(e);
            T value = defaultValue;
            if (read.TryGetValue(section + "\n" + key, out string text))
                try { value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { value = defaultValue; }
            e.Value = value;
            return e;
        }

        internal static string Write(object v)
        {
            return v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public void Save()
        {
            var w = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> g in entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                w.Add("[" + g.Key + "]");
                w.Add("");
                foreach (ConfigEntryBase e in g)
                {
                    if (!string.IsNullOrEmpty(e.Description.Description)) w.Add("## " + e.Description.Description);
                    w.Add("# Default value: " + Write(e.DefaultValue));
                    if (e.Description.AcceptableValues != null) w.Add(e.Description.AcceptableValues.ToDescriptionString());
                    w.Add(e.Key + " = " + Write(e.BoxedValue));
                    w.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllLines(path, w);
        }
    }
}
