// Stand-in of the plugin loader: BaseUnityPlugin, the BepInPlugin/BepInDependency attributes,
// ConfigFile/ConfigEntry (an INI file per plugin under the config folder), ManualLogSource (console
// and BepInEx/LogOutput.log), Paths, and the Chainloader that loads the plugin assemblies in
// dependency order and starts them on one persistent GameObject.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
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
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version v) ? v : new System.Version(0, 0);
        }
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags; MinimumVersion = new System.Version(0, 0);
        }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            MinimumVersion = System.Version.TryParse(MinimumDependencyVersion, out System.Version v) ? v : new System.Version(0, 0);
        }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public System.Version MinimumVersion { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute { public BepInProcess(string ProcessName) { } }

    public static class Paths
    {
        public static string GameRootPath { get; private set; } = "";
        public static string BepInExRootPath { get; private set; } = "";
        public static string PluginPath { get; private set; } = "";
        public static string ConfigPath { get; private set; } = "";
        public static string BepInExConfigPath { get { return Path.Combine(BepInExRootPath, "config", "BepInEx.cfg"); } }
        public static string ManagedPath { get; private set; } = "";

        /// <summary>Host: points every path at a game folder.</summary>
        public static void SetRoot(string gameRoot)
        {
            GameRootPath = gameRoot;
            BepInExRootPath = Path.Combine(gameRoot, "BepInEx");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            ManagedPath = AppContext.BaseDirectory;
            Directory.CreateDirectory(PluginPath);
            Directory.CreateDirectory(ConfigPath);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = Chainloader.Pending ?? new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Info.Instance = this;
            Logger = new ManualLogSource(meta != null ? meta.Name : GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta != null ? meta.GUID : GetType().Name) + ".cfg"), true);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = new BepInDependency[0];
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        internal Type Type;
        public override string ToString() { return Metadata.Name + " " + Metadata.Version; }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>
        /// In this stub every source writes straight through Logger.Write, even one made with new
        /// and never registered. In BepInEx a ManualLogSource only raises its LogEvent, and its
        /// lines reach the console and the log file only once it is in Logger.Sources, which
        /// CreateLogSource arranges.
        /// </summary>
        public void Log(LogLevel level, object data) { Logger.Write(level, SourceName, data); }
        public void LogFatal(object data) { Log(LogLevel.Fatal, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
    }

    /// <summary>Writes every log line to the console and to BepInEx/LogOutput.log; keeps the lines for the host.</summary>
    public static class Logger
    {
        private static StreamWriter s_File;
        private static readonly object s_Sync = new object();
        /// <summary>Every line written since the log was opened.</summary>
        public static readonly List<string> Lines = new List<string>();
        public static bool Console = true;
        public static event Action<string> LineWritten;

        public static ManualLogSource CreateLogSource(string sourceName) { return new ManualLogSource(sourceName); }

        /// <summary>Host: opens LogOutput.log and routes the engine's Debug.Log into it.</summary>
        public static void Open(string file)
        {
            lock (s_Sync)
            {
                s_File?.Dispose();
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                s_File = new StreamWriter(file, false, new UTF8Encoding(false)) { AutoFlush = true };
            }
            Application.logMessageReceived -= Unity;
            Application.logMessageReceived += Unity;
        }

        public static void Close()
        {
            lock (s_Sync) { s_File?.Dispose(); s_File = null; }
            Application.logMessageReceived -= Unity;
        }

        private static void Unity(string message, string stack, LogType type)
        {
            LogLevel level = type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error;
            Write(level, "Unity Log", string.IsNullOrEmpty(stack) || type == LogType.Log ? message : message + "\n" + stack);
        }

        internal static void Write(LogLevel level, string source, object data)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + source.PadLeft(10) + "] " + (data ?? "null");
            lock (s_Sync)
            {
                Lines.Add(line);
                if (Console) System.Console.WriteLine(line);
                s_File?.WriteLine(line);
            }
            LineWritten?.Invoke(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
        public Type SettingType { get; internal set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_Value;
        public event EventHandler SettingChanged;
        public T Value
        {
            get { return m_Value; }
            set
            {
                if (Equals(m_Value, value)) return;
                m_Value = value;
                File.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        internal void SetRaw(T value) { m_Value = value; }
        public override object BoxedValue { get { return m_Value; } set { Value = (T)value; } }
    }

    /// <summary>One INI file: [Section] headers, "Key = Value" lines and "#" comments.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> m_Entries = new Dictionary<string, ConfigEntryBase>();
        private readonly Dictionary<string, string> m_Orphans = new Dictionary<string, string>();
        public string ConfigFilePath { get; }
        /// <summary>
        /// Nothing in this stub reads this flag: every Value set and every Bind writes the file.
        /// BepInEx saves on those only while SaveOnConfigSet is true.
        /// </summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            // In this stub saveOnInit is ignored and nothing is written here, whereas BepInEx
            // calls Save at this point when saveOnInit is true. The file still appears on the
            // first Bind, because Bind always saves here.
            Reload();
        }

        private static string Id(string section, string key) { return section + "\u0001" + key; }

        public void Reload()
        {
            // This Reload refreshes only the unbound lines: entries already bound keep their
            // current values and raise no SettingChanged. BepInEx's Reload also pushes the file's
            // values into bound entries.
            m_Orphans.Clear();
            if (!System.IO.File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                m_Orphans[Id(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string id = Id(section, key);
            if (m_Entries.TryGetValue(id, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T> { File = this, Section = section, Key = key, Description = description, DefaultValue = defaultValue, SettingType = typeof(T) };
            T value = defaultValue;
            if (m_Orphans.TryGetValue(id, out string text) && TryParse(text, out T parsed)) value = parsed;
            entry.SetRaw(value);
            m_Entries[id] = entry;
            Save();
            return entry;
        }

        private static bool TryParse<T>(string text, out T value)
        {
            value = default(T);
            try
            {
                object v;
                if (typeof(T) == typeof(string)) v = text;
                else if (typeof(T) == typeof(bool)) { if (!bool.TryParse(text, out bool b)) return false; v = b; }
                else if (typeof(T).IsEnum) v = Enum.Parse(typeof(T), text, true);
                else v = Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                value = (T)v;
                return true;
            }
            catch { return false; }
        }

        private static string Format(object value)
        {
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value?.ToString() ?? "";
        }

        public void Save()
        {
            var rows = new List<KeyValuePair<string, string>>();
            foreach (ConfigEntryBase e in m_Entries.Values)
            {
                var sb1 = new StringBuilder();
                if (!string.IsNullOrEmpty(e.Description)) foreach (string l in e.Description.Split('\n')) sb1.Append("## ").Append(l).Append('\n');
                sb1.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                sb1.Append("# Default value: ").Append(Format(e.DefaultValue)).Append('\n');
                sb1.Append(e.Key).Append(" = ").Append(Format(e.BoxedValue)).Append("\n\n");
                rows.Add(new KeyValuePair<string, string>(e.Section, sb1.ToString()));
            }
            foreach (var o in m_Orphans)
            {
                if (m_Entries.ContainsKey(o.Key)) continue;
                string[] parts = o.Key.Split('\u0001');
                rows.Add(new KeyValuePair<string, string>(parts[0], parts[1] + " = " + o.Value + "\n\n"));
            }
            var sb = new StringBuilder();
            foreach (var group in rows.GroupBy(r => r.Key).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var r in group) sb.Append(r.Value);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            System.IO.File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();
        public static GameObject ManagerObject { get; private set; }
        internal static PluginInfo Pending;
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private static bool s_Resolver;

        /// <summary>Loads every plugin type found in the DLLs under the plugin folder, in dependency order.</summary>
        public static void Start()
        {
            if (!s_Resolver)
            {
                s_Resolver = true;
                AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            }
            var infos = new List<PluginInfo>();
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                Assembly asm;
                try { asm = Load(dll); }
                catch (Exception e) { Log.LogWarning("Skipping " + dll + ": " + e.Message); continue; }
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in types)
                {
                    if (t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    var meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
                    if (meta == null) continue;
                    infos.Add(new PluginInfo
                    {
                        Metadata = meta, Location = dll, Type = t,
                        Dependencies = Attribute.GetCustomAttributes(t, typeof(BepInDependency)).Cast<BepInDependency>().ToArray()
                    });
                }
            }
            Log.LogInfo(infos.Count + " plugins to load");
            var byGuid = new Dictionary<string, PluginInfo>();
            foreach (PluginInfo p in infos) if (!byGuid.ContainsKey(p.Metadata.GUID)) byGuid[p.Metadata.GUID] = p;

            // Dependencies first: by dependency depth, then by file, then by type name.
            var depth = new Dictionary<PluginInfo, int>();
            var ordered = infos.OrderBy(p => Depth(p, byGuid, depth, new HashSet<string>()))
                .ThenBy(p => Path.GetFileName(p.Location), StringComparer.OrdinalIgnoreCase)
                .ThenBy(p => p.Type.FullName, StringComparer.Ordinal).ToList();

            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            foreach (PluginInfo p in ordered)
            {
                string missing = null;
                foreach (BepInDependency d in p.Dependencies)
                {
                    if ((d.Flags & BepInDependency.DependencyFlags.HardDependency) == 0) continue;
                    if (!PluginInfos.TryGetValue(d.DependencyGUID, out PluginInfo dep) || dep.Metadata.Version < d.MinimumVersion) { missing = d.DependencyGUID; break; }
                }
                if (missing != null)
                {
                    Log.LogError("Could not load [" + p + "] because it has missing dependencies: " + missing);
                    continue;
                }
                Log.LogInfo("Loading [" + p + "]");
                try
                {
                    Pending = p;
                    PluginInfos[p.Metadata.GUID] = p;
                    var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(p.Type);
                    Plugins.Add(plugin);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(p.Metadata.GUID);
                    Log.LogError("Error loading [" + p + "]: " + e);
                }
                finally { Pending = null; }
            }
            Log.LogInfo("Chainloader startup complete");
        }

        private static int Depth(PluginInfo p, Dictionary<string, PluginInfo> byGuid, Dictionary<PluginInfo, int> memo, HashSet<string> path)
        {
            if (memo.TryGetValue(p, out int d)) return d;
            if (!path.Add(p.Metadata.GUID)) return 0;
            d = 0;
            foreach (BepInDependency dep in p.Dependencies)
                if (byGuid.TryGetValue(dep.DependencyGUID, out PluginInfo other)) d = Math.Max(d, Depth(other, byGuid, memo, path) + 1);
            memo[p] = d;
            return d;
        }

        /// <summary>An assembly already loaded under the same name is reused; otherwise the file is loaded.</summary>
        private static Assembly Load(string path)
        {
            string name = AssemblyName.GetAssemblyName(path).Name;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if (!a.IsDynamic && a.GetName().Name == name) return a;
            return Assembly.LoadFrom(path);
        }

        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if (!a.IsDynamic && a.GetName().Name == name) return a;
            if (string.IsNullOrEmpty(Paths.PluginPath) || !Directory.Exists(Paths.PluginPath)) return null;
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, name + ".dll", SearchOption.AllDirectories))
                return Assembly.LoadFrom(dll);
            return null;
        }
    }
}
