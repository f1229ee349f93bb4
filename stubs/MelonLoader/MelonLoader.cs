// Stand-in for MelonLoader (LemonLoader on Quest): the mod base class and its attributes, the
// logger, preferences kept in UserData/MelonPreferences.cfg, the platform, and HarmonyX's UnpatchSelf.
using System.Reflection;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute(Type type, string name, string version, string author) : Attribute
    {
        public Type SystemType { get; } = type;
        public string Name { get; } = name;
        public string Version { get; } = version;
        public string Author { get; } = author;
    }

    public class MelonPlatformAttribute : Attribute
    {
        public enum CompatiblePlatforms { UNIVERSAL, WINDOWS_X86, WINDOWS_X64, ANDROID }
    }

    public static class MelonUtils
    {
        /// <summary>The loader stands in for LemonLoader on a Quest.</summary>
        public static MelonPlatformAttribute.CompatiblePlatforms CurrentPlatform => MelonPlatformAttribute.CompatiblePlatforms.ANDROID;
        /// <summary>
        /// Settable and relative to the working directory here, whereas MelonLoader's
        /// UserDataDirectory is read-only and points into the game's folder.
        /// </summary>
        public static string UserDataDirectory { get; set; } = "UserData";
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; private set; }
        public HarmonyLib.Harmony HarmonyInstance { get; private set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnDeinitializeMelon() { }

        /// <summary>Creates the mod that an assembly names in its MelonInfo, with its logger and Harmony instance.</summary>
        public static MelonMod Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException($"{assembly.GetName().Name} has no MelonInfo.");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            mod.HarmonyInstance = new HarmonyLib.Harmony($"{info.Author}.{info.Name}");
            return mod;
        }
    }

    public static class MelonLogger
    {
        /// <summary>Every line logged since the loader started.</summary>
        public static readonly List<string> Lines = new();

        /// <summary>
        /// Lines go only to the console and to Lines, with no timestamp, whereas MelonLoader puts a
        /// timestamp on each line and also writes them to its log file.
        /// </summary>
        static void Write(string line)
        {
            Lines.Add(line);
            Console.WriteLine(line);
        }

        public static void Msg(string text) => Write(text);
        public static void Warning(string text) => Write("[Warning] " + text);
        public static void Error(string text) => Write("[Error] " + text);

        public sealed class Instance(string name)
        {
            public void Msg(string text) => Write($"[{name}] {text}");
            public void Warning(string text) => Write($"[{name}] [Warning] {text}");
            public void Error(string text) => Write($"[{name}] [Error] {text}");
        }
    }

    public static class MelonPreferences
    {
        static readonly List<MelonPreferences_Category> categories = new();
        static string FilePath => Path.Combine(MelonUtils.UserDataDirectory, "MelonPreferences.cfg");

        /// <summary>A category made again replaces the old one, and its entries start from the saved file.</summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            categories.RemoveAll(category => category.Identifier == identifier);
            var created = new MelonPreferences_Category(identifier, displayName, Saved(identifier));
            categories.Add(created);
            return created;
        }

        internal static TomlTable Saved(string category)
        {
            if (!File.Exists(FilePath)) return null;
            var document = TomlParser.ParseFile(FilePath);
            return document.ContainsKey(category) ? document.GetSubTable(category) : null;
        }

        public static void Save()
        {
            var document = TomlDocument.CreateEmpty();
            foreach (var category in categories)
            {
                var table = new TomlTable();
                foreach (var entry in category.Entries) table.PutValue(entry.Identifier, entry.Serialize());
                document.PutValue(category.Identifier, table);
            }
            Directory.CreateDirectory(MelonUtils.UserDataDirectory);
            File.WriteAllText(FilePath, document.SerializedValue);
        }

        public static void Load()
        {
            foreach (var category in categories)
                if (Saved(category.Identifier) is { } table)
                    foreach (var entry in category.Entries) entry.Load(table);
        }
    }

    /// <summary>Saved is the category's table in the file as it was when the category was made.</summary>
    public sealed class MelonPreferences_Category(string identifier, string displayName, TomlTable saved)
    {
        internal readonly List<MelonPreferences_Entry> Entries = new();
        public string Identifier { get; } = identifier;
        public string DisplayName { get; } = displayName;

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue)
        {
            var entry = new MelonPreferences_Entry<T>(identifier, defaultValue);
            if (saved is not null) entry.Load(saved);
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry(string identifier)
    {
        public string Identifier { get; } = identifier;
        internal abstract TomlValue Serialize();
        internal abstract void Load(TomlTable table);
    }

    public sealed class MelonPreferences_Entry<T>(string identifier, T defaultValue) : MelonPreferences_Entry(identifier)
    {
        public T Value { get; set; } = defaultValue;
        internal override TomlValue Serialize() => TomletMain.ValueFrom(Value);
        internal override void Load(TomlTable table)
        {
            if (table.TryGetValue(Identifier, out var saved)) Value = TomletMain.To<T>(saved);
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>HarmonyX's UnpatchSelf: removes every patch that this instance made.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
